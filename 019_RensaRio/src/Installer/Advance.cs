/*
 * Implements the letterhead-set editor window. It is a tabbed form whose tabs define named sets,
 * link overlay definitions to a set, define covers and link them to a set, and browse a library of
 * PDF files as thumbnails. All data lives in ds.ovlsetsdb as semicolon-separated lines whose first
 * field is a record type: 1 for a set, 2 for a set-to-overlay link, 3 for an overlay definition, 5
 * for a library file path, 6 for a cover definition and 7 for a set-to-cover link. Handlers edit
 * that list in place, pass it to FB.Put_OVLDB, usually call Bewaard, and then refill the list
 * boxes from the list. The shared state stepinit, cur_setname and cur_ovlname decides which record
 * the next save or delete touches. The hidden lbopenlib list drives the thumbnail pages and is
 * merged back into type-5 records by write_openlib.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TalbeNia;
using ObneVio;

namespace RensaRio
{
    public partial class Advance : Form
    {
        /// <summary>
        /// Slots 1 to 8 hold the paths shown in thumbnails picfnd1 to picfnd8 for the current page.
        /// Slot 0 holds the path of the thumbnail last clicked, which button13 removes and
        /// copyselfile shows. proj_images blanks slots 0 to 7 on every redraw.
        /// </summary>
        public string[] picnames = new string[9];
        /// <summary>
        /// Last selected position in lbovldefined1. refresh_lb1 uses it to reselect and scroll to
        /// that entry after rebuilding the list. The value -1 means none, and a position beyond the
        /// rebuilt list is ignored.
        /// </summary>
        public int last_ovlindex = -1;
        public static int index_of_naam;
        /// <summary>
        /// Written by get1strname as the set id wrapped in semicolons, e.g. ";004;", so that a
        /// string Replace in picup1_Click and picdown1_Click hits the id field and not a set name.
        /// It keeps its old value when no set matches.
        /// </summary>
        public static string id_of_naam;
        /// <summary>
        /// Counters that rebuild_covers recomputes from zero for the cover named in textBox5.
        /// defined_covers counts all type-6 records, used_covers_inset counts the type-6 records
        /// with that name, and used_covers counts the type-7 links that use it, which button23
        /// checks before deleting.
        /// </summary>
        public static int defined_covers;
        public static int used_covers_inset;
        public static int used_covers;




        /// <summary>
        /// Not placed on the form. Advance_Load creates it as a sorted list of library PDF paths.
        /// read_local_pdf_files and read_openlib fill it, check_openlib prunes it, proj_images
        /// pages through it, and write_openlib turns it back into type-5 records.
        /// </summary>
        private System.Windows.Forms.ListBox lbopenlib;
        /// <summary>
        /// Set in Advance_Load to the application's folder under LocalApplicationData, with a
        /// trailing separator, so file names can be appended directly, e.g. localdir +
        /// "Email_user_" + set + ".txt".
        /// </summary>
        private string localdir;
        /// <summary>
        /// Gate for save_set_form: while it is false, the change and leave events of the set
        /// controls do not write the set record. lstfndsets_SelectedIndexChanged clears it while
        /// loading a set, and newsetname_KeyDown clears it before adding one; both paths set it
        /// again afterwards.
        /// </summary>
        private bool stepinit;
        /// <summary>
        /// Position in lbopenlib of the first file on the visible thumbnail page. The paging
        /// buttons and the scroll bar move it in steps of eight.
        /// </summary>
        private int dispstart;
        private int picindex;
        private string faqurl;
        /// <summary>
        /// Name of the set being edited, used as field 1 or 2 of the records the handlers build and
        /// match. Several handlers set it, and save_set_form treats null or empty as no set.
        /// </summary>
        public string cur_setname;
        /// <summary>
        /// Name of the overlay last selected in one of the overlay lists. button6_Click and
        /// button8_Click act on this name rather than on a list's current item.
        /// </summary>
        public string cur_ovlname;
        public string cur_filenam;
        public string[] set_line_el;
        /// <summary>
        /// Message and caption texts, each read once in Advance_Load with FB.trkw and empty until
        /// then.
        /// </summary>
        private string noaccount1;
        private string noaccount2;
        private string template;
        private string templatenf;
        private string nomultipage;
        private string nostartlogin;
        private string faqsets;
        private string faqlibrary;
        private string erroraddoverlay;
        private string selectmultipage;
        private string selectedfile;
        private string coverselect;
        private string setsteveel;
        private string setnameinuse;
        private string coverinuse;
        private string definedcovers;
        private string nocoverselect;
        private string running;
        private string fnf;
        private string ADDFILTOLIB;

        // ---- toegevoege velden ----
        private ObneVio.Bewaarmelder _melder;




        public Advance()
        {
            InitializeComponent();
            // Alleen na de InitializeComponent() methode:
            Hoofdletterhint.Koppel(setpswd);
        }

        /// <summary>
        /// Test helper that works only when FB.debug is true. It adds 25 sets by filling newsetname
        /// and clicking btnaddset, with names made from a prefix and a three-digit counter. An
        /// empty box uses the prefix "setam" (setam001 to setam025); otherwise the typed text is
        /// the prefix. The prefix is kept in key because btnaddset_Click clears newsetname after
        /// every add.
        /// </summary>
        private void testmike_Click(object sender, EventArgs e)
        {
            if (FB.debug) 
            { 
               string key = "setam";
                if (newsetname.Text == "")
                { newsetname.Text = key; }   
                else { key = newsetname.Text; }
                for (int x=1;x<=25;x++) 
                { 
                    newsetname.Text = key+x.ToString("D3");
                    btnaddset.PerformClick();
                } 
            }
        }

        /// <summary>
        /// Adds a type-1 set record named from newsetname. It refuses the add when 100 or more sets
        /// exist without FB.license_feature7. It warns without adding when any type-1 line already
        /// contains the name between semicolons. Otherwise it picks the lowest unused three-digit
        /// id, appends the record, stores the list and reloads the set lists, leaving the new set
        /// selected.
        /// </summary>
        private void btnaddset_Click(object sender, EventArgs e)
        {
            // No_of_sets is written with the count taken before the new set is added, so the
            // stored count is one behind until btnsetverw_Click or the next add writes it again.
            string no_of_sets = (lstfndsets.Items.Count).ToString();
            FB.winivar("Overlay", "No_of_sets", no_of_sets);
            if (lstfndsets.Items.Count>99 && !FB.license_feature7)
            { MessageBox.Show(setsteveel, "RensaRio");
              return; 
            }

            if (newsetname.Text.Length > 0)
            {
                if (filesuffixtxt.Text.Length == 0)
                { filesuffixtxt.Text = "Output"; }
                // Spaces and semicolons become no-break spaces, so a name can neither contain the
                // field separator nor split the record. For example, "Sales EU" is stored as
                // Sales, a no-break space, EU.
                newsetname.Text = newsetname.Text.Replace(" ", "\u00A0");
                newsetname.Text = newsetname.Text.Replace(";", "\u00A0");

                int cntset = 0;
                string idnr = "";
                List<string> lstset = new List<string>();
                foreach (string item in ds.ovlsetsdb)
                {
                    string[] dataarray = item.Split(';');
                    // Ids shorter than three characters get one leading zero, so "12" compares as
                    // "012" against the D3-formatted candidates below. Every line is expected to
                    // have at least two fields here.
                    if (dataarray[1].Length < 3) {dataarray[1]="0"+dataarray[1]; }
                    if (dataarray[0] == "1")
                    {
                        if (dataarray.Length > 2)
                        { lstset.Add(dataarray[1]); }
                        // The name is upper-cased and matched with semicolons on both sides
                        // anywhere in the line, so the check ignores case: "sales" is refused when
                        // "Sales" exists.
                        if (item.ToUpper().Contains(";" + newsetname.Text.ToUpper()+";"))
                        {
                            cntset++;
                        }
                    }
                }

                if (cntset != 0) 
                {
                    MessageBox.Show(setnameinuse, "RensaRio");
                }

                if (cntset == 0)
                {
                    // Searches upward from 001 for the first id not in lstset. With sets 001, 002
                    // and 004, the new set gets 003. Once the counter passes 999 the value becomes
                    // "999" and the loop ends.
                    int i = 1;
                    do
                    {
                        string id3 = i.ToString("D3");
                        if (lstset.IndexOf(id3) == -1) { idnr = id3; }
                        if (i> 999) { idnr = "999";}
                        i++;
                    } while (idnr == "");
                    textBox4.Text = idnr;
                    setpswd.Text = "";
                    filesuffixtxt.Text = "Output";
                    cur_setname = newsetname.Text;
                    // Default choices for a fresh set when a combo has nothing selected. These
                    // assignments raise the combos' change handlers, which call save_set_form, and
                    // stepinit decides whether that writes anything.
                    if (cbusetempla.SelectedIndex == -1) { cbusetempla.SelectedIndex = 1; }
                    if (comboBox3.SelectedIndex==-1) { comboBox3.SelectedIndex = 1; }
                    if (cboverschrijf.SelectedIndex == -1) { cboverschrijf.SelectedIndex = 0; }
                    if (cbusepswd.SelectedIndex == -1) { cbusepswd.SelectedIndex = 1; }
                    // The new set record has nine fields in this order: type 1, id, name, position
                    // choice 1, file suffix through FB.SetVeldIn, overwrite choice 0, password
                    // through FB.SetVeldIn (empty here), use-template flag 0 and use-password
                    // choice 1. The getters further down read the same positions.
                    ds.ovlsetsdb.Add("1;" + textBox4.Text + ";" + cur_setname + ";" + "1" + ";" + FB.SetVeldIn(filesuffixtxt.Text)+";0;"+FB.SetVeldIn(setpswd.Text)+";0;1") ;

                    FB.IniFile(null);
                    FB.Put_OVLDB(ds.ovlsetsdb);
                    Bewaard();
                    // read_setnames calls renumber_setnames, which reassigns ids by list position.
                    // A set appended at the end of the list therefore ends up with the highest id,
                    // whatever id was chosen above.
                    read_setnames();
                    refresh_lb1();
                    // stepinit is set before the selections so the change handlers can save again.
                    // Selecting lstfndsets raises lstfndsets_SelectedIndexChanged, which loads the
                    // new set into the controls.
                    stepinit = true;
                    lstfndsets.SelectedItem = newsetname.Text;
                    LBSetnames.SelectedItem = newsetname.Text;
                    cbsetsel.SelectedItem = newsetname.Text; 
                    // read_setnames fills the three set lists in the same order, so a position in
                    // LBSetnames also addresses lstfndsets.
                    i = LBSetnames.SelectedIndex;
                    cur_setname = lstfndsets.Items[i].ToString();
                }
            }
            // The name box is cleared on every path, including a refused duplicate and a blank
            // name.
            newsetname.Text = "";
        }

        /// <summary>
        /// Deletes the set selected in lstfndsets together with its type-2 overlay links and type-7
        /// cover links, i.e. every line starting with 1;, 2; or 7; that contains the name between
        /// semicolons. Matching lines are gathered first and removed afterwards, because removing
        /// from a List inside a foreach over it throws. The list is stored and the set lists
        /// reloaded even when nothing was selected.
        /// </summary>
        private void btnsetverw_Click(object sender, EventArgs e)
        {
            int sel = lstfndsets.SelectedIndex;
            string no_of_sets;
            if (lstfndsets.SelectedIndex > -1  )
            {
                List<string> todel = new List<string>();
                string curs=lstfndsets.SelectedItem.ToString(); 
                lstfndsets.Items.Remove(lstfndsets.SelectedItem);
                curs = ";"+curs+";";
                foreach (string tmpline in ds.ovlsetsdb)
                {
                    if (tmpline.Contains(curs)
                        && (
                            tmpline.StartsWith("1;")
                            | tmpline.StartsWith("2;")
                            | tmpline.StartsWith("7;")))
                    { todel.Add(tmpline); }
                }
                foreach (string dline in todel)
                { ds.ovlsetsdb.Remove(dline); }
            }
            FB.IniFile(null);
            FB.Put_OVLDB(ds.ovlsetsdb);
            Bewaard();
            cur_setname = "";
            read_setnames();
            lstfndsets.Refresh();
            no_of_sets = (lstfndsets.Items.Count).ToString();
            FB.winivar("Overlay", "No_of_sets", no_of_sets);
            // Reselects the same position, so the set that moved up into the deleted one's place
            // becomes selected. After the last entry is deleted, nothing is selected.
            if (sel < lstfndsets.Items.Count) { lstfndsets.SelectedIndex = sel; }
        }

        /// <summary>
        /// InitializeComponent also wires lstfndsets.DoubleClick to this handler. With a set
        /// selected, it refreshes the overlay lists and switches to tab index 1, advtabbewset.
        /// </summary>
        private void btmsetbew_Click(object sender, EventArgs e)
        {
            if (lstfndsets.SelectedIndex != -1) { 
                refresh_lb1();
                refresh_lb5();
                advtabcntrol1.SelectedIndex = 1;
             }
        }

        /// <summary>
        /// Derives a build time stamp from the assembly version using the auto-increment scheme, in
        /// which Build counts days from the base day in dt0 and Revision counts two-second steps
        /// since midnight. For example, Revision 21600 adds 43200 seconds, which gives 12:00:00 on
        /// the day Build days after dt0. The result is formatted as yyyy-MM-dd HH:mm:ss.
        /// </summary>
        private static string get_asm_date()
        {
            string fmtstr = "yyyy-MM-dd HH:mm:ss";
            System.Version ver = System.Reflection.Assembly.
                                                  GetExecutingAssembly().GetName().Version;
            DateTime dt;
            DateTime dt0 = new DateTime(2000, 01, 01);
            dt0 = dt0.AddDays(ver.Build);
            dt = dt0.AddSeconds(ver.Revision * 2);
            // what if ver.Major != 1 or ver.Minor != 0 ignored
            return dt.ToString(fmtstr);
        }
        // --------------  FORMLOAD ------------------------------------------
        private void Advance_Load(object sender, System.EventArgs e)
        {

            // Load runs in this order: settings and translated texts first, then the library list
            // and the set lists, then the set records are reloaded, renumbered and stored, and
            // last the refresh button rescans the library. Combo defaults are set before the first
            // set is selected, so the change events they raise see stepinit still false and write
            // nothing.
            FB.IniFile(null);

            FB.Run_postinstall_check();
            //
            FB.Program_use_count("Version_LetterheadSets");
            FB.Program_version_date("Version_LetterheadSets", get_asm_date());
            btnsetid.Visible = false;
            textBox4.Visible = false;
            testmike.Visible = false;
            label42.Text = "";
            curfilea.Text = "";
            if (comboBox1.SelectedIndex == -1) { comboBox1.SelectedIndex = 1; }
            if (comboBox2.SelectedIndex == -1) { comboBox2.SelectedIndex = 0; }

            // constants in this form
            localdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza") + Path.DirectorySeparatorChar;

            // FB.trinit runs with the stored country code (default "001") before every FB.trkw
            // lookup that follows.
            FB.trinit(FB.linivar("Opties", "Country", "001"));
            btnsluiten.Visible = true; panadvance.Visible = true;
            paneluit();

            FB.Get_license_info();
            string title = FB.trkw("TITFPDF");
            // Doubled ampersands in the translated text are reduced to one, because a form caption
            // shows "&&" literally rather than as an escaped ampersand.
            title = title.Replace("&&", "&");
            this.Text = title + "  " + FB.trkw("advtitle");
            this.Text = FB.Add_Version(Text,2);

            //Advanced
            fnf = FB.trkw("FNForAvail");
            ADDFILTOLIB = FB.trkw("ADDFILTOLIB");
            faqsets = FB.trkw("faqsets");
            running = FB.trkw("running");
            coverselect = FB.trkw("coverselect");
            setsteveel = FB.trkw("setsteveel");
            setnameinuse = FB.trkw("setnameinuse");
            coverinuse = FB.trkw("coverinuse");
            advtabdefset.Text = FB.trkw("setdefset");
            advtabbewset.Text = FB.trkw("advmodset");
            advtabdefovl.Text = FB.trkw("setdefovl");
            advtabdefcov.Text = FB.trkw("setdefinecover");
            advtabopenl.Text = FB.trkw("setdefopenl");
            nomultipage = FB.trkw("nomultipage");
            // The limit from BriefpapierBron.Richtlijn is kept as a number and also as a string in
            // units of 1024 using integer division; for example, 5242880 becomes "5120".
            ds.largepdfint = (int)BriefpapierBron.Richtlijn();
            ds.largepdfstr = (ds.largepdfint / 1024).ToString();
            erroraddoverlay = FB.trkw("erroraddoverlay");
            selectmultipage = FB.trkw("selectmultipage") + " ";
            label36.Text = selectmultipage;
            selectedfile = FB.trkw("selectedfile") + " ";
            curfilea.Text = selectedfile;
            label38.Text = FB.trkw("covername");
            label37.Text = FB.trkw("coverfunctie");
            label34.Text = FB.trkw("definedcovers");
            definedcovers = FB.trkw("definedcovers");
            nocoverselect = FB.trkw("nocoverselect");
            label39.Text = "";
            label35.Text = "";
            label33.Text = FB.trkw("CoverUsedIn");
            label40.Text = FB.trkw("Coverconnect");
            button20.Text = FB.trkw("coversetbtn");
            nostartlogin = FB.trkw("nostartlogin");
            faqlibrary = FB.trkw("FAQLIBRARY");
            comboBox3.Items[0] = FB.trkw("voorgrond");
            comboBox3.Items[1] = FB.trkw("achtegrond");
            label28.Text = FB.trkw("plaatsing");
            label31.Text = FB.trkw("EMAILTEMP");
            button1.Text = FB.trkw("setdefovl");
            button15.Text = FB.trkw("selectlocpdf");
            label9.Text = FB.trkw("uwbriefpap");
            label1.Text = FB.trkw("setactivovl");
            label19.Text = FB.trkw("setnamtitle");
            label2.Text = FB.trkw("setDefinedovl");
            label3.Text = FB.trkw("setDefinedovl");
            advbtnadd.Text = FB.trkw("setbtnadd");
            advbtndel.Text = FB.trkw("setbtndel");
            button19.Text = FB.trkw("helpmij");
            button14.Text = FB.trkw("f8volgende");
            button18.Text = FB.trkw("f8vorige");
            faqurl = FB.trkw("faqurl");

            comboBox1.Items[0] = FB.trkw("none");
            comboBox1.Items[1] = FB.trkw("allepaginas");
            comboBox1.Items[2] = FB.trkw("eerstepagina");
            comboBox1.Items[3] = FB.trkw("p2toteind");
            comboBox1.Items[4] = FB.trkw("kiespagina");
            // Some items take their translation key from Paginakeuze.Taalsleutels for the matching
            // Paginakeuze.Opties value instead of from a fixed key.
            comboBox1.Items[5] = FB.trkw(Paginakeuze.Taalsleutels[Paginakeuze.Opties.OddPageOnly]);
            comboBox1.Items[6] = FB.trkw(Paginakeuze.Taalsleutels[Paginakeuze.Opties.EvenPageOnly]);
            comboBox1.Items[7] = FB.trkw("Everynnpagina");
            comboBox1.Items[8] = FB.trkw("lastpage");
            // InitializeComponent defines nine items. When the combo has fewer than Lastpage + 2
            // items, an empty one is appended so that the slot at Lastpage + 1 exists before the
            // not-last-page text is written into it.
            if (comboBox1.Items.Count < (int)Paginakeuze.Opties.Lastpage + 2) { comboBox1.Items.Add(""); }
            comboBox1.Items[(int)Paginakeuze.Opties.Lastpage + 1] = FB.trkw(Paginakeuze.Taalsleutels[Paginakeuze.Opties.NotLastPage]);
            labselfile.Text = " ";
            labselpath.Text = " ";
            label4.Text = FB.trkw("ovlname");
            label18.Text = FB.trkw("ovlfunctie");
            label5.Text = FB.trkw("ovlpagefunc");
            label6.Text = FB.trkw("ovlpagrange");
            label7.Text = FB.trkw("ovlSelectfi");
            button9.Text = FB.trkw("knpsluiten");
            button3.Text = FB.trkw("knpsluiten");
            comboBox2.Items[0] = FB.trkw("ovlfunctie0");
            comboBox2.Items[1] = FB.trkw("ovlfunctie1");
            comboBox2.Items[2] = FB.trkw("ovlfunctie2");
            coverfunc.Items[0] = FB.trkw("ovlfunctie1");
            coverfunc.Items[1] = FB.trkw("ovlfunctie2");
            label21.Text = FB.trkw("advdefset");
            label22.Text = FB.trkw("advselset");
            label43.Text = FB.trkw("advselset");
            label24.Text = FB.trkw("advcurset");
            btnsluiten.Text = FB.trkw("knpsluiten");
            btnrefresh.Text = FB.trkw("ververs");
            button13.Text = FB.trkw("Removefromlib");
            button17.Text = FB.trkw("Nextfiles");
            button26.Text = FB.trkw("Selecteer");
            button16.Text = FB.trkw("SETUSESELECTED");
            button9.Text = FB.trkw("knpsluiten");
            button24.Text = FB.trkw("knpsluiten");
            button4.Text = FB.trkw("helpmij");
            button25.Text = FB.trkw("helpmij");
            button3.Text = FB.trkw("knpsluiten");
            button2.Text = FB.trkw("helpmij");
            button10.Text = FB.trkw("helpmij");
            label25.Text = FB.trkw("setsdefined");
            label26.Text = FB.trkw("advordset");
            label41.Text = FB.trkw("advordset");
            button5.Text = FB.trkw("setbtnadd");
            button21.Text = FB.trkw("setbtnadd");
            btnupdovl.Text = FB.trkw("advupdovl");
            button22.Text = FB.trkw("advupdovl");
            button8.Text = FB.trkw("advdelovl");
            button23.Text = FB.trkw("advdelovl");
            button11.Text = FB.trkw("advgetoplib");
            label27.Text = FB.trkw("advelmenof");
            label8.Text = FB.trkw("enterpager");

            // advanced
            noaccount1 = FB.trkw("noaccount1");
            noaccount2 = FB.trkw("noaccount2");
            template = FB.trkw("template");
            templatenf = FB.trkw("templatenf");
            btnsluiten.Visible = true;
            btnaddset.Text = FB.trkw("advaddset");
            btmsetbew.Text = FB.trkw("advmodset");
            btnsetverw.Text = FB.trkw("advremset");
            btnsetid.Text = FB.trkw("advordset");
            btnaddset.Text = FB.trkw("advaddset");
            label30.Text = FB.trkw("filesuffix");
            label29.Text = FB.trkw("overwriteorg");
            lapdfopen.Text = FB.trkw("cbreqpswd");
            cbnosample.Text = FB.trkw("nosample");
            cboverschrijf.Items[0] = FB.trkw("nee");
            cboverschrijf.Items[1] = FB.trkw("ja");

            btnbewemail.Text = FB.trkw("knpemailmod");



            FB.IniFile(null);
            // Default email-template choice, used further down as cbusetempla's index when that
            // combo has nothing selected. int.Parse requires the stored value to be an integer.
            int j = int.Parse(FB.linivar("Email", "EmailModel", "1"));
            ds.ovldir = FB.linivar("Overlay", "Library", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            ds.coverdir = FB.linivar("Overlay", "Library_covers", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            // Setting Checked to true raises cbnosample_CheckedChanged while lbopenlib is still
            // null, so that handler only writes the option back.
            if (FB.linivar("Opties", "Nosample", "0") == "1") { cbnosample.Checked = true; }
            else { cbnosample.Checked = false; } 
            ds.account_disabled = FB.linivar("Account", "Disabled", "0");
            ds.setid = FB.linivar("Run", "LastSet", "Default");
            cbusetempla.Items[0] = FB.trkw("nee");
            cbusetempla.Items[1] = FB.trkw("ja");
            cbusepswd.Items[0] = FB.trkw("ja");
            cbusepswd.Items[1] = FB.trkw("nee");
            // constants in the module to share across the forms
            // Now the until now unused controls need to be initialised
            // 
            lbopenlib = new System.Windows.Forms.ListBox();
            // ds.ovlsetsdb is loaded here only if nothing is in memory yet. Local PDF files are
            // read first, then type-5 library records are added to the same sorted list.
            // check_openlib then drops missing files and duplicates, writing the cleaned list back
            // when it changed.
            if (ds.ovlsetsdb.Count ==0) { ds.ovlsetsdb = FB.Get_OvlDB(); }
            lbopenlib.Items.Clear();
            lbopenlib.Sorted = true;
            read_local_pdf_files();
            read_openlib(); check_openlib();
            if (lstfndsets.Items.Count == 0) { read_setnames(); }
            refresh_lb5();
            proj_images(0);
            dispstart = 0;
            if (comboBox3.SelectedIndex == -1) { comboBox3.SelectedIndex = 1; }
            if (cboverschrijf.SelectedIndex == -1) { cboverschrijf.SelectedIndex = 0; }
            if (cbusepswd.SelectedIndex == -1) { cbusepswd.SelectedIndex = 1; }
            if (cbusetempla.SelectedIndex == -1) { cbusetempla.SelectedIndex = j; }
            if (coverfunc.SelectedIndex == -1) { coverfunc.SelectedIndex = 0; }

            // Selecting the first set raises lstfndsets_SelectedIndexChanged, which loads that set
            // into the controls and leaves stepinit true.
            if (lstfndsets.Items.Count > 0) { lstfndsets.SelectedIndex = 0; cur_setname = lstfndsets.SelectedItem.ToString(); }
            if (lbovlact.Items.Count > 0) { lbovlact.SelectedIndex = 0; }
            stepinit = true;
            // The records are reloaded from FB.Get_OvlDB, replacing what is in memory. They are
            // then renumbered so the set ids run 001, 002 and so on in list order, and handed to
            // FB.Put_OVLDB.
            ds.ovlsetsdb = FB.Get_OvlDB();
            renumber_setnames();
            FB.Put_OVLDB(ds.ovlsetsdb);
            // A UTF-8 copy of the records is written to Overlaytab.txt in the Temp folder under
            // the application's local data folder. File.WriteAllLines needs that folder to exist.
            System.IO.File.WriteAllLines(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Evriza", "Temp", "Overlaytab.txt"), ds.ovlsetsdb, System.Text.Encoding.UTF8);
            // Clicking the refresh button runs the helper process and redraws the thumbnails, so
            // Load does not finish until that process exits.
            btnrefresh.PerformClick();
            FB.form_locatie_get(this, "LetterheadSets");
        }

        //
        public void renumber_setnames()
        {
            // Rewrites the id field of every type-1 record in list order as 001, 002, 003 and so
            // on, keeping the other fields. For example, sets at list positions 5, 9 and 12 with
            // ids 002, 007 and 003 become 001, 002 and 003. The order of set lines in the list
            // therefore defines the set order.
            int i = 1;
            for (int k = 0; k < ds.ovlsetsdb.Count; k++)
            {
                string[] arrayl = ds.ovlsetsdb[k].Split(';');
                if (arrayl[0] == "1")
                {
                    string l1 = arrayl[0] + ";" + i.ToString("D3") + ";" + arrayl[2];
                    for (int m = 3; m < arrayl.Length; m++) { l1 = l1 + ";" + arrayl[m]; }
                    ds.ovlsetsdb[k] = l1;
                    i++;
                }
            }
        }

        /// <summary>
        /// Renumbers first, then fills lstfndsets, LBSetnames and cbsetsel in the same loop, so
        /// position i names the same set in all three. LBSetnames_Click and btnaddset_Click rely on
        /// that.
        /// </summary>
        public void read_setnames()
        {
            lstfndsets.Items.Clear(); LBSetnames.Items.Clear();
            cbsetsel.Items.Clear();
            renumber_setnames();
            foreach (string line in ds.ovlsetsdb)
            {
                string[] arrayl = line.Split(';');
                if (arrayl[0] == "1")
                {
                    lstfndsets.Items.Add(arrayl[2]);
                    LBSetnames.Items.Add(arrayl[2]);
                    cbsetsel.Items.Add(arrayl[2]);
                }
            }
        }

        /// <summary>
        /// Adds the path of each type-5 record to lbopenlib unless it is already there or is
        /// sample.pdf in localdir (compared in lower case). Each newly added path goes through
        /// GetpdfPage_count, which shows a message for a file that is not exactly one page; the
        /// file is listed either way.
        /// </summary>
        public void read_openlib()
        {
            string sample_pdf = localdir.ToLower() + "sample.pdf".ToLower();
            if (ds.ovlsetsdb.Count == 0) { ds.ovlsetsdb = FB.Get_OvlDB(); }
            foreach (string line in ds.ovlsetsdb)
            {
                string[] arrayy = line.Split(';');
                if (arrayy[0] == "5" && arrayy[1].ToLower() != sample_pdf && !lbopenlib.Items.Contains(arrayy[1]))
                {
                    lbopenlib.Items.Add(arrayy[1]);
                    GetpdfPage_count(arrayy[1]);
                }
            }
            // Scrollimag.Maximum follows the library size so the scroll bar can reach the last
            // page.
            Scrollimag.Maximum = lbopenlib.Items.Count;
        }

        /// <summary>
        /// Removes entries whose file no longer exists, with one message per file. i only advances
        /// when the current entry is kept, because RemoveAt shifts the next entry into position i.
        /// The entries are then copied without duplicates into a temporary ListBox. If the counts
        /// differ, lbopenlib is refilled from it and write_openlib rewrites the type-5 records.
        /// </summary>
        public void check_openlib()
        {
            ListBox tmplb = new ListBox();
            int i = 0, a = 0;
            if (lbopenlib != null && lbopenlib.Items.Count > 0)
            {
                do
                {
                    string name = lbopenlib.Items[i].ToString();
                    if (!File.Exists(name))
                    {
                        MessageBox.Show(fnf + " : " + name
                                , "RensaRio");
                        lbopenlib.Items.RemoveAt(i);
                    }
                    else { i++; }
                } while (i < lbopenlib.Items.Count);
                tmplb.Items.Clear();
                foreach (string p in lbopenlib.Items)
                {
                    if (!tmplb.Items.Contains(p))
                    {
                        tmplb.Items.Add(p);
                    }
                    else { a++; }
                }
                if (tmplb.Items.Count != lbopenlib.Items.Count)
                {
                    a++;
                    lbopenlib.Items.Clear();
                    foreach (string p in tmplb.Items)
                    {
                        lbopenlib.Items.Add(p);
                    }
                    write_openlib();
                }
            }
            Scrollimag.Maximum = lbopenlib.Items.Count;
        }

        /// <summary>
        /// Replaces the type-5 records with one per lbopenlib entry. It removes every line
        /// beginning "5;", resetting the index after each removal, then appends "5;" plus each path
        /// not yet present. The removal is skipped when lbopenlib is empty, so an empty view keeps
        /// the stored records. Substring(0, 2) requires every line to have at least two characters.
        /// </summary>
        public void write_openlib()
        {
            if (lbopenlib.Items.Count > 0)
            {
                for (int i = 0; i < ds.ovlsetsdb.Count; i++)
                {
                    if (ds.ovlsetsdb[i].Substring(0, 2) == "5;")
                    {
                        ds.ovlsetsdb.RemoveAt(i);
                        i = 0;
                    }
                }
            }
            foreach (string p in lbopenlib.Items)
            {
                if (ds.ovlsetsdb.IndexOf("5;" + p) == -1)
                { ds.ovlsetsdb.Add("5;" + p); }
            }

        }

        /// <summary>
        /// Clears lbopenlib and fills it with the *.pdf files in the application's local data
        /// folder. sample.pdf there is added only while cbnosample is unchecked, compared in lower
        /// case. Directory.GetFiles throws if the folder does not exist.
        /// </summary>
        public void read_local_pdf_files()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza") + Path.DirectorySeparatorChar;
            string[] fnames = Directory.GetFiles(folder, "*.pdf");
            string sample_pdf = folder.ToLower() + "sample.pdf".ToLower();
            if (lbopenlib != null)
            {
                lbopenlib.Items.Clear();
                foreach (string l in fnames)
                {
                    if (l.ToLower() != sample_pdf)
                    {
                        if (!lbopenlib.Items.Contains(l))
                        { lbopenlib.Items.Add(l); }
                    }
                    else
                    {
                        if (!cbnosample.Checked) { lbopenlib.Items.Add(l); }  
                    }
                }
            }
        }
        //------------

        private void btnstandard_Click(object sender, EventArgs e)
        {
            this.Close();
            write_openlib();
        }
        /// <summary>
        /// Loads the set selected in lstfndsets into every set control. It mirrors the selection to
        /// LBSetnames and cbsetsel, rebuilds the cover lists, then reads each field of the set
        /// record through getid, getforback and the other getters. stepinit stays false meanwhile,
        /// so the change events of the controls being filled do not call save_set_form with
        /// half-loaded values. save_set_form itself reselects this list to reload the form after a
        /// save.
        /// </summary>
        private void lstfndsets_SelectedIndexChanged(object sender, EventArgs e)
        {
            stepinit = false;
            int j = 0;
            int i = lstfndsets.SelectedIndex;
            if (i != -1)
            {
                LBSetnames.SelectedIndex = i;
                lstfndsets.SelectedIndex = i; lstfndsets.Refresh();
                setname1.Text = lstfndsets.Items[i].ToString();
                cur_setname = lstfndsets.Items[i].ToString();
                newsetname.Text = cur_setname;
                cbsetsel.Text = cur_setname;
                cbsetsel.SelectedItem = cur_setname;


                rebuild_covers();

                lbovlactdet1.Items.Clear();
                refresh_lb1();

                string tmpstr = getid(cur_setname);
                textBox4.Text = tmpstr; textBox4.Refresh();
                tmpstr = getforback(cur_setname);
                // int.Parse needs a numeric position field. A set with no record gets "1" from
                // getforback.
                comboBox3.SelectedIndex  = int.Parse(tmpstr);

                j = getoverschrijfpdf(cur_setname);
                cboverschrijf.SelectedIndex = j; 

                tmpstr = getpdfpassword(cur_setname);
                setpswd.Text = tmpstr;
                setpswd.Refresh();

                tmpstr = getusepswd(cur_setname);
                // Only "1" selects item 1. Any other stored value, including the "0" default for a
                // missing field, selects item 0.
                if (tmpstr=="1") { cbusepswd.SelectedIndex=1; }
                else { cbusepswd.SelectedIndex = 0; }

                tmpstr = getusetemplate(cur_setname);
                cbusetempla.SelectedIndex = int.Parse(tmpstr);

                filesuffixtxt.Text = getfilesuffix(cur_setname);
                filesuffixtxt.Refresh();
                filesuffixtxt.Refresh();
                textBox2.Clear();
                // Lists in textBox2 the overlays linked to this set: type-2 lines with exactly
                // three fields whose field 1 is the set name.
                foreach (string l in ds.ovlsetsdb)
                {
                    string[] array = l.Split(';');
                    if (array[0] == "2" && array.Length == 3 && array[1] == cur_setname)
                    {
                        textBox2.AppendText(array[2] + Environment.NewLine);
                    }
                }
            }
            stepinit = true;
        }

        private void button11_Click(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 4;
        }

        /// <summary>
        /// Unlocks the PDF library with FB.debenukey, loads the file, and returns 1 for a one-page
        /// file after storing the page count in ds.curpdf_maxpag. Any other outcome, whether a
        /// multi-page file or a failed unlock, shows the nomultipage message and returns 999.
        /// ds.curpdf_maxpag is updated only when the unlock succeeds.
        /// </summary>
        public int GetpdfPage_count(string inpfile)
        {
            DebenuPDFLibraryDLL1611.PDFLibrary MyPdfLibrary2 = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
            if (((PDFLibrary)MyPdfLibrary2).UnlockKey(FB.debenukey) == 1)
            {
                // Load PDF file from a specified Filename
                ((PDFLibrary)MyPdfLibrary2).LoadFromFile(inpfile, "");
                ds.curpdf_maxpag = ((PDFLibrary)MyPdfLibrary2).PageCount();
                if (ds.curpdf_maxpag == 1) { return ds.curpdf_maxpag; }
            }
            MessageBox.Show(inpfile + " " + nomultipage, "RensaRio");
            return 999;
        }

        /// <summary>
        /// Adds one or more PDF files to the library. Each chosen file goes through
        /// LetterheadImport.Import with the temp folder; when Import returns a name, that name
        /// enters lbopenlib and a "5;" record, both without duplicates. ds.ovldir ends as the
        /// folder of the last file and is stored as the Library setting, so the dialog opens there
        /// next time. The page is then redrawn from the first file.
        /// </summary>
        private void button15_Click(object sender, EventArgs e)
        {
            if (ds.ovldir == "") { ds.ovldir = Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
            OFilDiag1.Filter = "PDF Document|*.pdf";
            OFilDiag1.InitialDirectory = ds.ovldir;
            OFilDiag1.Title = ADDFILTOLIB;
            OFilDiag1.Multiselect = true;
            OFilDiag1.FileName = "*.pdf";
            if (OFilDiag1.ShowDialog() == DialogResult.OK)
            {
                DebenuPDFLibraryDLL1611.PDFLibrary objPDF = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
                ((PDFLibrary)objPDF).UnlockKey(FB.debenukey);
                string temp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Evriza\\" + "temp";
                // Any failure to create the temp folder is swallowed here.
                // Directory.CreateDirectory does nothing when the folder already exists.
                try  {  Directory.CreateDirectory(temp); }  catch  {}
                foreach (string fname in OFilDiag1.FileNames)
                {
                    ds.ovldir = Path.GetDirectoryName(fname);
                    string name = LetterheadImport.Import(this, objPDF, temp, fname, false);
                    if (name != null)
                    {
                        if (!lbopenlib.Items.Contains(name))  { lbopenlib.Items.Add(name); }
                        if (ds.ovlsetsdb.IndexOf("5;" + name) == -1) { ds.ovlsetsdb.Add("5;" + name); }
                    }
                }
                FB.IniFile(null);
                FB.winivar("Overlay", "Library", ds.ovldir);
                FB.Put_OVLDB(ds.ovlsetsdb);
                Bewaard();
                read_openlib();
                Scrollimag.Maximum = lbopenlib.Items.Count;
            }
            proj_images(0);
        }


        /// <summary>
        /// Resets all eight thumbnail frames to the unselected colour.
        /// </summary>
        private void paneluit()
        {
            panel1.BackColor = Color.DarkGray;
            panel2.BackColor = Color.DarkGray;
            panel3.BackColor = Color.DarkGray;
            panel4.BackColor = Color.DarkGray;
            panel5.BackColor = Color.DarkGray;
            panel6.BackColor = Color.DarkGray;
            panel7.BackColor = Color.DarkGray;
            panel8.BackColor = Color.DarkGray;
        }

        /// <summary>
        /// Shows the chosen library file on the overlay tab. The image reference is shared with the
        /// thumbnail, labselpath gets the full path that button5_Click and button6_Click store, and
        /// labselfile gets just the file name.
        /// </summary>
        public void copyselfile(string filname, PictureBox pic)
        {
            picselfile.Image = pic.Image;
            labselpath.Text = filname;
            labselfile.Text = getlastpart(filname);

        }

        /// <summary>
        /// Normalises a page list such as "5-3;8,x,1" into ascending runs. Semicolons count as
        /// commas. Each item is a page or a from-to range; a reversed range is swapped, values are
        /// clamped to 0..1000, and an item that does not parse is skipped. Marked pages go into
        /// value[] and are written back as start-end runs, single pages included, so the example
        /// gives "1-1,3-5,8-8". Only pages 1 to 998 are written out. Empty input is returned
        /// unchanged, and input with no usable page becomes "".
        /// </summary>
        static string EditPageRange(string inp)
        {
            string inp2 = inp;
            if (inp.Length > 0)
            {
                inp2 = inp2.Replace(';', ',');
                int p, len, j;
                string v2;
                int[] value = new int[1001];
                int i = 0;
                for (i = 0; i < 1001; i++) { value[i] = 0; }
                inp2 = inp2 + ",";
                var qry = from p1 in inp2.Split(',')
                          select p1;
                foreach (string n in qry)
                {
                    string s = n;
                    if (n.Length > 0)
                    {
                        len = n.IndexOf('-');
                        if (len < 0) { v2 = s; }
                        else { s = n.Substring(0, len); v2 = n.Substring(len + 1); }
                        // An item without a dash parses the same text twice, so "8" becomes the
                        // range 8 to 8.
                        if (!int.TryParse(s, out p) || !int.TryParse(v2, out len)) { continue; }
                        if (p > len) { j = p; p = len; len = j; }
                        if (p < 0) { p = 0; }
                        if (len > 1000) { len = 1000; }
                        // value[i] = i marks page i. Because the mark for page 0 is 0 itself, page
                        // 0 cannot be told apart from an unmarked page.
                        for (i = p; i <= len; i++) { value[i] = i; }
                    }
                }
                i = 0;
                string res = "";
                int start = 0, end = 0;
                // The scan skips unmarked pages, starts a run at the first marked page, extends it
                // while the following pages stay marked, and appends "start-end,". The trailing
                // comma is trimmed afterwards.
                do
                {
                    i++;
                    if (value[i] == 0 && i < 999)
                    {
                        continue;
                    }
                    start = i;
                    do i++; while (value[i] != 0 && i < 999);
                    end = i - 1;
                    if (start != 999) res = res + start.ToString() + "-" + end + ",";
                } while (i < 999);
                inp2 = res.Length > 0 ? res.Substring(0, res.Length - 1) : "";
                return inp2;
            }
            return inp2;
        }

        /// <summary>
        /// Selects thumbnail idx if it shows an image. All frames go grey and frame idx turns blue,
        /// the path goes into picnames[0] and idx into picindex, the file name goes to label42 and
        /// curfilea, and copyselfile fills the overlay tab. A click on an empty thumbnail changes
        /// nothing.
        /// </summary>
        private void paneluitix(int idx, PictureBox pic)
        {



            if (pic.Image != null)
            {
                label42.Text = "";
                panel1.BackColor = Color.DarkGray;
                panel2.BackColor = Color.DarkGray;
                panel3.BackColor = Color.DarkGray;
                panel4.BackColor = Color.DarkGray;
                panel5.BackColor = Color.DarkGray;
                panel6.BackColor = Color.DarkGray;
                panel7.BackColor = Color.DarkGray;
                panel8.BackColor = Color.DarkGray;
                picindex = idx;
                picnames[0] = picnames[idx];
                curfilea.Text = selectedfile + picnames[idx];
                label42.Text =  Path.GetFileNameWithoutExtension(picnames[idx]);
                copyselfile(picnames[0], pic);
                if (idx == 1) { panel1.BackColor = Color.Blue; }
                if (idx == 2) { panel2.BackColor = Color.Blue; }
                if (idx == 3) { panel3.BackColor = Color.Blue; }
                if (idx == 4) { panel4.BackColor = Color.Blue; }
                if (idx == 5) { panel5.BackColor = Color.Blue; }
                if (idx == 6) { panel6.BackColor = Color.Blue; }
                if (idx == 7) { panel7.BackColor = Color.Blue; }
                if (idx == 8) { panel8.BackColor = Color.Blue; }
            }
        }

        /// <summary>
        /// Each thumbnail passes its own slot number, which indexes picnames and picks the frame to
        /// highlight.
        /// </summary>
        private void picfnd1_Click(object sender, EventArgs e) { paneluitix(1, picfnd1);}
        private void picfnd2_Click(object sender, EventArgs e) { paneluitix(2, picfnd2);}
        private void picfnd3_Click(object sender, EventArgs e) { paneluitix(3, picfnd3);}
        private void picfnd4_Click(object sender, EventArgs e) { paneluitix(4, picfnd4);}
        private void picfnd5_Click(object sender, EventArgs e) { paneluitix(5, picfnd5);}
        private void picfnd6_Click(object sender, EventArgs e) { paneluitix(6, picfnd6); }
        private void picfnd7_Click(object sender, EventArgs e) { paneluitix(7, picfnd7); }
        private void picfnd8_Click(object sender, EventArgs e) { paneluitix(8, picfnd8); }


        /// <summary>
        /// Removes the selected library file (picnames[0]) from lbopenlib and drops its "5;"
        /// record. A file inside localdir is also deleted from disk together with its .jpg in the
        /// temp subfolder, but only when that .jpg exists; both paths are then added to
        /// ds.toDelete. The button is disabled while this runs, and ds.briefpap or ds.volgpap is
        /// cleared if it named this file.
        /// </summary>
        private void button13_Click(object sender, EventArgs e)
        {
            button13.Enabled = false;
            string name = picnames[0];
            lbopenlib.Items.Remove(name);
            if (name.StartsWith(localdir, StringComparison.OrdinalIgnoreCase))
            {
                string tmpt = localdir + "\\temp\\" + Path.GetFileNameWithoutExtension(name) + ".jpg";
                if (File.Exists(tmpt))
                {
                    File.Delete(name); File.Delete(tmpt);
                    ds.toDelete.Add(tmpt); ds.toDelete.Add(name);
                }
            }
            string sel_id = "5;" + name;
            if (sel_id != "") { ds.ovlsetsdb.Remove(sel_id); }
            FB.IniFile(null);
            FB.Put_OVLDB(ds.ovlsetsdb);
            Bewaard();
            proj_images(0);
            button13.Enabled = true;
            if (ds.briefpap == name) { ds.briefpap = ""; }
            if (ds.volgpap == name) { ds.volgpap = ""; }
        }


        private void button16_Click(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 2;
        }

        /// <summary>
        /// Returns the file-name part of a path, or "" for null.
        /// </summary>
        public string getlastpart(string inp)
        {
            string outp = "";
            if (inp != null) { outp = Path.GetFileName(inp); }
            return outp;
        }

        /// <summary>
        /// Passes fn, the target picture box and the name label to FB.Page_proj_image with page 1.
        /// </summary>
        public void proj_image(string fn, PictureBox pic, Label naam)
        {
            FB.Page_proj_image(fn, pic,1, "NAME",naam);
  
        }

        /// <summary>
        /// Fills the eight thumbnails from lbopenlib starting at position start. All images, labels
        /// and picnames slots are cleared first, then slots are filled in order until the list runs
        /// out. label32 shows the 1-based start and the total. A message is shown for every missing
        /// file in the whole list, not just the visible page.
        /// </summary>
        public void proj_images(int start)
        {

            int index = start;
            label32.Text = (start + 1).ToString() + " of " + lbopenlib.Items.Count.ToString(); label32.Refresh();
            paneluit();
            label10.Text = ""; label11.Text = ""; label12.Text = ""; label13.Text = ""; label14.Text = ""; label15.Text = ""; label16.Text = ""; label17.Text = ""; 
            for (int i = 0; i < 8; i++) { picnames[i] = ""; }
            picfnd1.Image = null; picfnd2.Image = null; picfnd3.Image = null; picfnd4.Image = null; picfnd5.Image = null; picfnd6.Image = null; picfnd7.Image = null; picfnd8.Image = null;
            if (lbopenlib != null)
            {
                foreach (string p in lbopenlib.Items)
                {
                    if (!File.Exists(p))
                    {
                        MessageBox.Show(fnf + " : " + p
                                , "RensaRio");
                    }
                }

                // Each block fills one slot and advances index. With 11 files and start 8, picfnd1
                // to picfnd3 get entries 8, 9 and 10, and the other five stay empty.
                if (lbopenlib.Items.Count> index)
                {
                    string fn = lbopenlib.Items[index].ToString();
                    proj_image(fn, picfnd1, label10);
                    index++; picnames[1] = fn;
                }
                    if (lbopenlib.Items.Count> index)
                {
                    string fn = lbopenlib.Items[index].ToString();
                    proj_image(fn, picfnd2, label11);
                    index++; picnames[2] = fn;
                }
                    if (lbopenlib.Items.Count > index)
                    {
                    string fn = lbopenlib.Items[index].ToString();
                    proj_image(fn, picfnd3, label12);
                    index++; picnames[3] = fn;
                }
                    if (lbopenlib.Items.Count > index)
                    {
                    string fn = lbopenlib.Items[index].ToString();
                    proj_image(fn, picfnd4, label13);
                    index++; picnames[4] = fn;
                }
                    if (lbopenlib.Items.Count> index)
                    {
                        string fn = lbopenlib.Items[index].ToString();
                        proj_image(fn, picfnd5, label14);
                        index++; picnames[5] = fn;
                    }
                    if (lbopenlib.Items.Count> index)
                {
                    string fn = lbopenlib.Items[index].ToString();
                    proj_image(fn, picfnd6, label15);
                    index++; picnames[6] = fn;
                }
                    if (lbopenlib.Items.Count> index)
                    {
                        string fn = lbopenlib.Items[index].ToString();
                        proj_image(fn, picfnd7, label16);
                        index++; picnames[7] = fn;
                    }
                    if (lbopenlib.Items.Count> index)
                {
                    string fn = lbopenlib.Items[index].ToString();
                    proj_image(fn, picfnd8, label17);
                    index++; picnames[8] = fn;
                }

                    // Button captions and visibility depend on dispstart, not on start. With more
                    // than eight files beyond dispstart the next caption reads "Next 8 of n";
                    // otherwise it reads "Next Images of n" and both paging buttons are shown.
                    if (lbopenlib.Items.Count > 0)
                    {
                    if (lbopenlib.Items.Count > (dispstart + 8))
                    {
                        button17.Visible = true;
                        button17.Enabled = true;
                        button17.Text = "Next 8 of " + lbopenlib.Items.Count.ToString();
                        button6.Text = "Previous 8 of " + lbopenlib.Items.Count.ToString();
                    }
                    if (lbopenlib.Items.Count <= (dispstart + 8))
                    {
                        button17.Text = "Next Images of " + lbopenlib.Items.Count.ToString();
                        button6.Text = "Previous 8 of " + lbopenlib.Items.Count.ToString();
                        button17.Visible = true;
                        button17.Enabled = true;
                        button6.Visible = true;
                        button6.Enabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the page forward by eight but not past the last full page. For example, with 19
        /// files and dispstart 8, the new start 16 would leave fewer than eight, so dispstart
        /// becomes 19 - 8 = 11 and entries 11 to 18 are shown. Assigning Scrollimag.Value raises
        /// Scrollimag_ValueChanged when the value changes, which also redraws; the explicit
        /// proj_images call covers an unchanged value.
        /// </summary>
        private void button17_Click(object sender, EventArgs e)
        {
            dispstart = dispstart + 8;
            if ((dispstart + 8) > lbopenlib.Items.Count)
            {
                button17.Text = "Last Images of " + lbopenlib.Items.Count.ToString();
                dispstart = (lbopenlib.Items.Count - 8);
                if (dispstart < 0) { dispstart = 0; }
            }

            Scrollimag.Value = dispstart;
            if (dispstart > 8) { button6.Visible = true; }
            else { button6.Visible = false; }

            proj_images(dispstart);
        }

        /// <summary>
        /// Moves the page back by eight, stopping at 0. The previous button stays visible only
        /// while dispstart is above 8.
        /// </summary>
        private void button6_Click_1(object sender, EventArgs e)
        {

            dispstart = dispstart - 8;
            if (dispstart < 0) { dispstart = 0; }
            Scrollimag.Value = dispstart;
            if (dispstart > 8) { button6.Visible = true; }
            else { button6.Visible = false; }
            proj_images(dispstart);
        }

        // ---- normale controlvoorwaarden ----


        private void Bewaard()
        {
            // The Bewaarmelder is created only on the first call, with a bold copy of the form
            // font, and added to the form. Midden places it 12 pixels right of the last tab header
            // (or at 0 without tabs); for a tab control at Left 1 whose last tab ends at 525, that
            // is 538. Every call then calls Toon(null).
            if (_melder==null)
            {
                _melder =new ObneVio.Bewaarmelder()
                {
                    Top = 4,
                    Font = new Font(this.Font, FontStyle.Bold)
                };
                this.Controls.Add(_melder);

                int curx = advtabcntrol1.TabCount> 0 ? advtabcntrol1.Left + advtabcntrol1.GetTabRect(advtabcntrol1.TabCount - 1).Right + 12:0;
                _melder.Midden(curx, 8);
            }
                _melder.Toon(null);
        }



        // ------------------------- FORMCLOSING EVENT ---------------------------------------
        private void Advance_FormClosing(object sender, FormClosingEventArgs e)
        {
            // On closing, the library list is merged back into the type-5 records, the records are
            // stored when there are any, and the no-sample option and the window position are
            // saved.
            FB.IniFile(null); 
            write_openlib();
            if (ds.ovlsetsdb.Count > 0) { FB.Put_OVLDB(ds.ovlsetsdb);  }
            if (cbnosample.Checked) { FB.winivar("Opties", "Nosample", "1");}
            else { FB.winivar("Opties", "Nosample", "0"); }
            FB.form_locatie_save(this, "LetterheadSets");
        }

        //advanced



        //
        private void button9_Click(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex=1;
        }

        private void btnstandard_Click_1(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Rebuilds the overlay lists for cur_setname. lbovldefined1 and lbovldefined2 get the name
        /// (field 2) of every type-3 definition, and lbovlact gets the overlays linked to the set
        /// through type-2 lines. Linked overlays are then taken out of lbovldefined1, so it only
        /// offers overlays the set does not yet use. The earlier selection in lbovldefined1 is
        /// restored when its position still exists.
        /// </summary>
        public void refresh_lb1()
        {
            lbovldefined2.Items.Clear();
            lbovldefined1.Items.Clear();
            lbovlact.Items.Clear();
            foreach (string line in ds.ovlsetsdb)
            {
                string[] arrayl = line.Split(';');
                if (arrayl[0] == "3")
                {
                    lbovldefined2.Items.Add(arrayl[2]);
                    lbovldefined1.Items.Add(arrayl[2]);
                }
                if (arrayl[0] == "2" && arrayl[1] == cur_setname)
                {
                    lbovlact.Items.Add(arrayl[2]);
                }
            }
            foreach (object item in lbovlact.Items)
            {
                if (lbovldefined1.Items.Contains(item))
                { lbovldefined1.Items.Remove(item); }
            }
            if (last_ovlindex < lbovldefined1.Items.Count && last_ovlindex > -1) { lbovldefined1.SelectedIndex = last_ovlindex; lbovldefined1.TopIndex = last_ovlindex; }
        }


        /// <summary>
        /// Refills lbovldefined2 with every overlay name. lbovldefined1 stays empty until
        /// refresh_lb1 runs again, which happens on every tab change.
        /// </summary>
        public void refresh_lb5()
        {
            lbovldefined2.Items.Clear();
            lbovldefined1.Items.Clear();
            foreach (string line in ds.ovlsetsdb)
            {
                string[] arrayl = line.Split(';');
                if (arrayl[0] == "3")
                {
                    lbovldefined2.Items.Add(arrayl[2]);
                }
            }
        }
        /// <summary>
        /// Adds a type-3 overlay definition from the overlay tab. It requires a name of at least
        /// two characters, a selected file path longer than five characters that exists, a choice
        /// in both combos, and a name not already in lbovldefined2. The record is
        /// "3;set;name;function;pages;range;path". On failure, labselpath shows the error in red
        /// instead of the path, so a file must be picked again before the next attempt passes the
        /// File.Exists check.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)
        {
            labselpath.ForeColor = SystemColors.ControlText;
            int r = lbovldefined2.Items.IndexOf(textBox1.Text);
            if (textBox1.Text.Length > 1 && labselpath.Text.Length > 5
                && File.Exists(labselpath.Text) && comboBox2.SelectedIndex != -1 && comboBox1.SelectedIndex != -1 && r == -1)
            {
                textBox1.Text = textBox1.Text.Replace(" ", "\u00A0");
                textBox1.Text = textBox1.Text.Replace(";", "\u00A0");
                // The overlay name is sanitised the same way set names are. The page range in
                // textBox3 is stored as it stands after textBox3_Enter normalised it.
                string s = "3;" + cur_setname + ";" + textBox1.Text + ";" + comboBox2.SelectedIndex + ";"
                    + comboBox1.SelectedIndex + ";" + textBox3.Text + ";" + labselpath.Text;
                if (ds.ovlsetsdb.IndexOf(s) == -1) { ds.ovlsetsdb.Add(s); }
                refresh_lb5();
                advtabcntrol1.SelectedIndex = 2;
                FB.IniFile(null);
                FB.Put_OVLDB(ds.ovlsetsdb);
                Bewaard();
            }
            else
            {
                labselpath.Text = erroraddoverlay;
                labselpath.ForeColor = System.Drawing.Color.Red;
            }
        }

        /// <summary>
        /// Links the overlay selected in lbovldefined1 to the set selected in lstfndsets with a
        /// "2;set;overlay" line, unless that exact line already exists. The list is stored and the
        /// overlay lists rebuilt even when nothing was selected.
        /// </summary>
        private void voeg_ovl_to()
        {
            if (lbovldefined1.SelectedIndex != -1 && lstfndsets.SelectedIndex != -1)
            {
                string s = "";
                s = "2;" + lstfndsets.SelectedItem + ";" + lbovldefined1.SelectedItem;
                if (ds.ovlsetsdb.IndexOf(s) == -1)
                {
                    {
                        ds.ovlsetsdb.Add(s); lbovlact.Items.Add(lbovldefined1.SelectedItem);
                    }
                }
            }
            FB.IniFile(null);
            FB.Put_OVLDB(ds.ovlsetsdb);
            Bewaard();
            refresh_lb1();
        }

        private void advbtnadd_Click(object sender, EventArgs e)
        {
            voeg_ovl_to();
        }
        /// <summary>
        /// Removes the "2;set;overlay" line for the overlay selected in lbovlact. Only the first
        /// identical line is removed, and nothing happens unless both lists have a selection.
        /// </summary>
        private void verwijder_ovl_from()
        {
            if (lbovlact.SelectedIndex != -1 && lstfndsets.SelectedIndex != -1)
            {
                string s = "";
                s = "2;" + lstfndsets.SelectedItem
                    + ";" + lbovlact.SelectedItem;
                ds.ovlsetsdb.Remove(s);
                FB.IniFile(null);
                FB.Put_OVLDB(ds.ovlsetsdb);
                Bewaard();
                refresh_lb1();
            }
        }

        private void advbtndel_Click(object sender, EventArgs e)
        {
            verwijder_ovl_from();
        }


        private void lstfndsets_DoubleClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// InitializeComponent wires lbovldefined1.DoubleClick here, so a double-click adds the
        /// overlay to the set. voeg_ovl_to has already rebuilt the lists once before the second
        /// refresh.
        /// </summary>
        private void listBox3_DoubleClick(object sender, EventArgs e)
        {
            voeg_ovl_to();
            refresh_lb1();
        }

        /// <summary>
        /// Shows the details of the overlay selected in lbovldefined1 and remembers its position in
        /// last_ovlindex. The type-3 record is found by name only, whichever set it was defined
        /// under. The function and page fields are indexes into comboBox2 and comboBox1, so the
        /// stored values must be within their item ranges.
        /// </summary>
        private void listBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lbovldefined1.SelectedIndex != -1)
            {
                last_ovlindex = lbovldefined1.SelectedIndex;
                cur_ovlname = lbovldefined1.SelectedItem.ToString();
                int s;
                foreach (string item in ds.ovlsetsdb)
                {
                    string[] arrayl = item.Split(';');
                    if (arrayl[0] == "3" && cur_ovlname == arrayl[2])
                    {
                        cur_filenam = arrayl[6];
                        FB.Page_proj_image(cur_filenam, piccurovl,1,"Name",labselfile);
                        lbovlactdet1.Items.Clear();
                        lbovlactdet1.Items.Add("Overlay name=" + arrayl[2]);
                        s = int.Parse(arrayl[3]);
                        lbovlactdet1.Items.Add("Function=" + comboBox2.Items[s].ToString());
                        s = int.Parse(arrayl[4]);
                        lbovlactdet1.Items.Add("On pages=" + comboBox1.Items[s].ToString());
                        if (arrayl[5] == "") lbovlactdet1.Items.Add("No page ranges possible");
                        else lbovlactdet1.Items.Add("Page/pagerange=" + arrayl[5]);
                        lbovlactdet1.Items.Add("Filename=" + getlastpart(arrayl[6]));
                        label23.Text = cur_ovlname;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the details of the overlay selected in lbovlact. With no selection it selects the
        /// first item, which raises this handler again; the nested call does the work and the outer
        /// call repeats it. An empty list returns at once. Unlike listBox3_SelectedIndexChanged, it
        /// also puts the path into labselpath and the preview into picselfile.
        /// </summary>
        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lbovlact.SelectedItem == null)
            {
                if (lbovlact.Items.Count == 0) { return; }
                lbovlact.SelectedIndex = 0;
            }
            cur_ovlname = lbovlact.SelectedItem.ToString();
            foreach (string item in ds.ovlsetsdb)
            {
                string[] arrayl = item.Split(';');
                if (arrayl[0] == "3" && cur_ovlname == arrayl[2])
                {
                    cur_filenam = arrayl[6];
                    labselfile.Text = cur_filenam;
                    labselpath.Text = cur_filenam;
                    FB.Page_proj_image(cur_filenam, piccurovl,1,"Name",labselfile);
                    picselfile.Image = piccurovl.Image;
                    lbovlactdet1.Items.Clear();
                    lbovlactdet1.Items.Add("Overlay name=" + arrayl[2]);
                    int s = int.Parse(arrayl[3]);
                    lbovlactdet1.Items.Add("Function=" + comboBox2.Items[s].ToString());
                    s = int.Parse(arrayl[4]);
                    lbovlactdet1.Items.Add("On pages=" + comboBox1.Items[s].ToString());
                    if (arrayl[5] == "") lbovlactdet1.Items.Add("No page ranges possible");
                    else lbovlactdet1.Items.Add("Page/pagerange=" + arrayl[5]);
                    lbovlactdet1.Items.Add("Filename=" + getlastpart(arrayl[6]));
                    label23.Text = cur_ovlname;
                }
            }
        }

        /// <summary>
        /// Returns the id (field 1) of the last type-1 record named cur_setname, or "00" when none
        /// matches. The getters below share this scan and differ only in the field they read and
        /// their default.
        /// </summary>
        public string getid(string cur_setname)
        {
            string idnr = "00";
            foreach (string tmpl in ds.ovlsetsdb)
            {
                string[] lline = tmpl.Split(';');
                if (lline[0] == "1" && lline[2] == cur_setname && lline.Length>2)
                {idnr = lline[1]; }
            }
            return idnr;
        }

        /// <summary>
        /// Reads field 3, the position choice, defaulting to "1" when the set is not found or its
        /// line is too short.
        /// </summary>
        public string getforback(string cur_setname)
        {
            string idnr = "1";
            foreach (string tmpl in ds.ovlsetsdb)
            {
                string[] lline = tmpl.Split(';');
                if (lline[0] == "1" && lline[2] == cur_setname && lline.Length > 3)
                { idnr = lline[3]; }
            }
            return idnr;
        }

        /// <summary>
        /// Reads field 4, the file suffix decoded with FB.SetVeldUit, defaulting to "output".
        /// </summary>
        public string getfilesuffix(string cur_setname)
        {
            string idnr = "output";
            foreach (string tmpl in ds.ovlsetsdb)
            {
                string[] lline = tmpl.Split(';');
                if (lline[0] == "1" && lline[2] == cur_setname && lline.Length > 4)
                { idnr = FB.SetVeldUit(lline[4]); }
            }
            return idnr;
        }

        /// <summary>
        /// Reads field 5, the overwrite choice, as a number; a missing or non-numeric field gives
        /// 0.
        /// </summary>
        public int getoverschrijfpdf(string cur_setname)
        {

            int idnr = 0;
            foreach (string tmpl in ds.ovlsetsdb)
            {
                string[] lline = tmpl.Split(';');
                if (lline[0] == "1" && lline[2] == cur_setname && lline.Length > 5)
                {
                    int lidnr;
                    idnr = int.TryParse(lline[5], out lidnr) ? lidnr : 0;
                }
            }
            return idnr;
           
        }

        /// <summary>
        /// Reads field 6, the password decoded with FB.SetVeldUit, defaulting to empty.
        /// </summary>
        public string getpdfpassword(string cur_setname)
        {
            string idnr = "";

            foreach (string tmpl in ds.ovlsetsdb)
            {
                string[] lline = tmpl.Split(';');
                if (lline[0] == "1" && lline[2] == cur_setname && lline.Length > 6)
                {
                    idnr = FB.SetVeldUit(lline[6]);
                }
            }
            return idnr;
        }

        /// <summary>
        /// Reads field 7, the use-template flag, defaulting to "0".
        /// </summary>
        public string getusetemplate(string cur_setname)
        {
            string idnr = "0";
            foreach (string tmpl in ds.ovlsetsdb)
            {
                string[] lline = tmpl.Split(';');
                if (lline[0] == "1" && lline[2] == cur_setname && lline.Length > 7)
                { idnr = lline[7]; }
            }
            return idnr;
        }
        /// <summary>
        /// Reads field 8, the use-password choice, defaulting to "0".
        /// </summary>
        public string getusepswd(string cur_setname)
        {
            string idnr = "0";
            foreach (string tmpl in ds.ovlsetsdb)
            {
                string[] lline = tmpl.Split(';');
                if (lline[0] == "1" && lline[2] == cur_setname && lline.Length > 8)
                { idnr = lline[8]; }
            }
            return idnr;
        }


        /// <summary>
        /// Wired to btnupdovl. Replaces the type-3 record whose set and overlay fields equal
        /// cur_setname and cur_ovlname with one rebuilt from the overlay tab. When no record
        /// matches both names, nothing is removed and the new record is added next to any existing
        /// one for that overlay. cur_setname is first sanitised in place, the same way names are
        /// when they are created.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            if (cur_setname != null)
            {
                cur_setname = cur_setname.Replace(" ", "\u00A0");
                cur_setname = cur_setname.Replace(";", "\u00A0");
                string tmp_line = "";
                foreach (string line in ds.ovlsetsdb)
                {
                    string[] array = line.Split(';');
                    if (array[0] == "3" && array[1] == cur_setname && array[2] == cur_ovlname)
                    {
                        tmp_line = line;
                    }
                }
                ds.ovlsetsdb.Remove(tmp_line);
            }
            string s = "3;" + cur_setname + ";" + cur_ovlname + ";" + comboBox2.SelectedIndex + ";"
                + comboBox1.SelectedIndex + ";" + textBox3.Text + ";" + labselpath.Text;
            if (ds.ovlsetsdb.IndexOf(s) == -1) { ds.ovlsetsdb.Add(s); }
            FB.IniFile(null);
            FB.Put_OVLDB(ds.ovlsetsdb);
            Bewaard();
            refresh_lbovlactdet2();
        }

        /// <summary>
        /// Makes the selected definition the current overlay and loads it into the editing fields.
        /// </summary>
        private void lbovldefined2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lbovldefined2.SelectedIndex !=-1 )
            {
                if(lbovldefined2.SelectedIndex >lbovldefined2.Items.Count) { lbovlact.SelectedIndex = 0; }

                if (lbovldefined2.SelectedItem == null)
                { lbovlact.SelectedIndex = 0; }
                cur_ovlname = lbovldefined2.SelectedItem.ToString();
                refresh_lbovlactdet2();
            }
        }

        /// <summary>
        /// Loads the type-3 record named cur_ovlname into the overlay tab: details into
        /// lbovlactdet2, the file into labselpath and the previews, and the fields back into
        /// textBox1, textBox3 and both combos, so that an update writes them back unchanged.
        /// comboBox2 is set first because its handler forces comboBox1 to item 0 for cover
        /// functions; the stored page choice is applied after that.
        /// </summary>
        private void refresh_lbovlactdet2()
        {
            foreach (string item in ds.ovlsetsdb)
            {
                string[] arrayl = item.Split(';');
                if (arrayl[0] == "3" && cur_ovlname == arrayl[2])
                {
                    cur_filenam = arrayl[6];
                    labselpath.Text = cur_filenam;
                    FB.Page_proj_image(cur_filenam, piccurovl, 1, "Name", labselfile);
                    picselfile.Image = piccurovl.Image;
                    lbovlactdet2.Items.Clear();
                    lbovlactdet2.Items.Add(arrayl[2]);
                    int s = int.Parse(arrayl[3]);
                    lbovlactdet2.Items.Add(comboBox2.Items[s]);
                    comboBox2.SelectedIndex = s;
                    s = int.Parse(arrayl[4]);
                    lbovlactdet2.Items.Add(comboBox1.Items[s]);
                    comboBox1.SelectedIndex = s;
                    if (arrayl[5] == "") lbovlactdet2.Items.Add("No page ranges specified");
                    else lbovlactdet2.Items.Add(arrayl[5]);
                    lbovlactdet2.Items.Add(getlastpart(arrayl[6]));
                    textBox1.Text = arrayl[2];
                    textBox3.Text = arrayl[5];
                }
            }


        }


        /// <summary>
        /// Normalises the page range each time the box gets focus, e.g. "8,1-3" becomes "1-3,8-8".
        /// Text is only assigned when the result differs.
        /// </summary>
        private void textBox3_Enter(object sender, EventArgs e)
        {
            string s = EditPageRange(textBox3.Text);
            if (s != textBox3.Text)
            { textBox3.Text = s; }
        }

        /// <summary>
        /// Runs the helper executable in the application's base folder with the argument DROPFILES,
        /// hidden and without a window, and blocks the UI thread until it exits; the button shows
        /// the running text meanwhile. The library view is then rebuilt from the local folder and
        /// the type-5 records and shown from the first file.
        /// </summary>
        private void btnrefresh_Click(object sender, EventArgs e)
        {
            string sta = btnrefresh.Text;
            btnrefresh.Text = running;
            btnrefresh.Refresh();
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            // Configure the process using the StartInfo properties.
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.Arguments = "DROPFILES";
            startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            startInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelroRen.exe");
            startInfo.CreateNoWindow = true;
            process.StartInfo = startInfo;
            process.Start();
            process.WaitForExit();
            read_local_pdf_files();
            read_openlib();
            proj_images(0);
            dispstart = 0;
            btnrefresh.Text = sta;
            btnrefresh.Refresh();
        }

        /// <summary>
        /// Deletes the overlay named cur_ovlname. Each pass finds the last type-2 or type-3 line
        /// whose field 2 is that name and removes it, until a pass finds none, so the definition
        /// and its links to every set are all removed. It requires a selection in lbovldefined2 but
        /// acts on cur_ovlname, which making that selection sets.
        /// </summary>
        private void button8_Click(object sender, EventArgs e)
        {
            int r = lbovldefined2.SelectedIndex;
            string tmp_line = "string not found";
            if (r > -1)
            {
                do
                {
                    tmp_line = "";
                    foreach (string line in ds.ovlsetsdb)
                    {
                        string[] array = line.Split(';');
                        if ((array[0] == "3" | array[0] == "2") && cur_ovlname == array[2])
                        {
                            tmp_line = line;
                        }
                    }
                    if (tmp_line.Length > 0)
                    { ds.ovlsetsdb.Remove(tmp_line); }
                } while (tmp_line.Length > 0);
                FB.IniFile(null);
                FB.Put_OVLDB(ds.ovlsetsdb);
                Bewaard();
                refresh_lb5();
            }
        }

        /// <summary>
        /// A double-click on any thumbnail opens the overlay tab (index 2). The click that precedes
        /// it has already put the file into labselpath through paneluitix.
        /// </summary>
        private void picfnd8_DoubleClick(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 2;
        }

        private void picfnd7_DoubleClick(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 2;
        }

        private void picfnd6_DoubleClick(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 2;
        }

        private void picfnd5_DoubleClick(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 2;
        }

        private void picfnd4_DoubleClick(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 2;
        }

        private void picfnd3_DoubleClick(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 2;
        }

        private void picfnd2_DoubleClick(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 2;
        }

        private void picfnd1_DoubleClick(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 2;
        }

        /// <summary>
        /// Returns the last type-1 line with this set name, or "". save_set_form removes that exact
        /// string before adding the rebuilt line.
        /// </summary>
        private string get_set_line(string set_name)
        {
            string line = "";
            foreach (string tmpl in ds.ovlsetsdb)
            {
                string[] lline = tmpl.Split(';');
                if (lline[0] == "1" && lline[2] == set_name)
                { line = tmpl; }
            }
            return line;
        }

        /// <summary>
        /// Any function other than item 0 forces the page choice to item 0 and disables the page
        /// controls. InitializeComponent also wires the combo's Click event here.
        /// </summary>
        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            comboBox1.Enabled = true;
            textBox3.Enabled = true;
            if (comboBox2.SelectedIndex > 0) 
            { 
                comboBox1.SelectedIndex = 0; 
                comboBox1.Enabled = false;
                textBox3.Enabled = false;
            }
        }



        /// <summary>
        /// Syncs the set chosen on the modify tab to cbsetsel and lstfndsets by position. Their
        /// change events load the set and refresh the cover lists; the overlay and cover lists are
        /// then refreshed here once more.
        /// </summary>
        private void LBSetnames_Click(object sender, EventArgs e)
        {
            int i = LBSetnames.SelectedIndex;
            if (i!=-1)
            {
                LBSetnames.SelectedIndex = i; cbsetsel.SelectedIndex = i; cbsetsel.Refresh();
                lstfndsets.SelectedIndex = i; lstfndsets.Refresh();
                setname1.Text = LBSetnames.SelectedItem.ToString();
                cur_setname = LBSetnames.SelectedItem.ToString();
                cbsetsel.Text = cur_setname;

                refresh_lb1();
                refresh_Coversused();
            }
        }

        /// <summary>
        /// Rebuilds both cover lists for cur_setname. lbcovdefined2 gets every type-6 name and
        /// lbcovactdet2 the covers that type-7 lines link to the set; linked covers are then taken
        /// out of lbcovdefined2. coverfunc is set from the record of the cover selected before the
        /// rebuild. Selections are restored by position, not by name, and only when the old
        /// position is within the new list; -1 clears them.
        /// </summary>
        private void refresh_Coversused()
        {
            int cucb = lbcovdefined2.SelectedIndex;
            string covn = "unknow_name";
            if (cucb > -1) { covn = lbcovdefined2.SelectedItem.ToString(); }
            if (lbcovdefined2.SelectedIndex > -1)
            {
                covn = lbcovdefined2.SelectedItem.ToString();
            }

            int seldet = lbcovactdet2.SelectedIndex;
            lbcovactdet2.Items.Clear();
            lbcovdefined2.Items.Clear();
            foreach (string tmpl in ds.ovlsetsdb)
            {
                if (tmpl.StartsWith("6;"))
                {
                    string[] ovl_line = tmpl.Split(';');
                    lbcovdefined2.Items.Add(ovl_line[1].ToString());
                    if (ovl_line[1] == covn)
                    {
                        if (ovl_line[2] == "0") { coverfunc.SelectedIndex = 0; }
                        else { coverfunc.SelectedIndex = 1; }
                        coverfunc.Refresh();
                        string s= coverfunc.SelectedItem.ToString();
                        coverfunc.Text=s;
                        coverfunc.Refresh();
                    }

                }
                // The semicolon after the set name keeps a set such as "Sales" from also matching
                // the links of "Sales2".
                if (tmpl.StartsWith("7;"+cur_setname+";"))
                {
                    string[] ovl_line = tmpl.Split(';');
                    lbcovactdet2.Items.Add(ovl_line[2]);
                }
            }
            foreach (object item in lbcovactdet2.Items)
            {
                if (lbcovdefined2.Items.Contains(item))
                { lbcovdefined2.Items.Remove(item); }
            }
            if (cucb<lbcovdefined2.Items.Count) { lbcovdefined2.SelectedIndex = cucb; }
            if (seldet < lbcovactdet2.Items.Count) { lbcovactdet2.SelectedIndex = seldet; }
        }

        private void button10_Click(object sender, EventArgs e)
        {
            FB.Start_url(faqsets);
        }

        /// <summary>
        /// Returns the last type-1 line named name and stores its id between semicolons in
        /// id_of_naam. Without a match it returns "" and id_of_naam keeps its previous value.
        /// </summary>
        private string get1strname(string name)
        {
            string line = "";
            foreach (string tmpl in ds.ovlsetsdb)
            {
                string[] lline = tmpl.Split(';');
                if (lline[0] == "1" && lline[2] == name)
                {
                    line = tmpl; id_of_naam = ";"+lline[1]+";";
                }
            }
            return line;
        }

        /// <summary>
        /// Moves the selected set up one place by swapping ids with the set above. For example, if
        /// A has 002 and B has 003, every ";002;" in A's line becomes ";003;" and every ";003;" in
        /// B's line becomes ";002;". Sorting the whole list, all record types included, puts B's
        /// line before A's; read_setnames renumbers in that order, and B stays selected.
        /// InitializeComponent also wires picup2 here.
        /// </summary>
        private void picup1_Click(object sender, EventArgs e)
        {
            if (LBSetnames.SelectedIndex > 0)
            {
                int y=LBSetnames.SelectedIndex - 1;
                string a = LBSetnames.Items[y].ToString();
                string b = LBSetnames.SelectedItem.ToString();
                string line1 = get1strname(a);
                ds.ovlsetsdb.Remove(line1);
                string id1 = id_of_naam;
                string line2 = get1strname(b);
                ds.ovlsetsdb.Remove(line2);
                string id2 = id_of_naam;
                line1 = line1.Replace(id1, id2); 
                ds.ovlsetsdb.Add(line1);
                line2 = line2.Replace(id2, id1);
                ds.ovlsetsdb.Add(line2);
                ds.ovlsetsdb.Sort();
                FB.IniFile(null);
                FB.Put_OVLDB(ds.ovlsetsdb);
                Bewaard();
                read_setnames();
                lstfndsets.Refresh();
                LBSetnames.SelectedItem = b;
                lstfndsets.SelectedItem = b;
                cbsetsel.SelectedItem = b;
                
            }
        }

        /// <summary>
        /// Mirror of picup1_Click: it swaps ids with the set below, so the selected set a moves
        /// down and stays selected. picdown2 is wired here too.
        /// </summary>
        private void picdown1_Click(object sender, EventArgs e)
        {
            if (LBSetnames.SelectedIndex > -1 && LBSetnames.SelectedIndex < LBSetnames.Items.Count -1)
            {
                int directive = LBSetnames.SelectedIndex;
                int x =directive+1;
                string a = LBSetnames.Items[directive].ToString();
                string b = LBSetnames.Items[x].ToString();
                string line1 = get1strname(a);
                ds.ovlsetsdb.Remove(line1);
                string id1 = id_of_naam;
                string line2 = get1strname(b); 
                ds.ovlsetsdb.Remove(line2);
                string id2 = id_of_naam;
                line1 = line1.Replace(id1, id2);
                ds.ovlsetsdb.Add(line1);
                line2 = line2.Replace(id2, id1);
                ds.ovlsetsdb.Add(line2);
                ds.ovlsetsdb.Sort();
                FB.IniFile(null);
                FB.Put_OVLDB(ds.ovlsetsdb);
                Bewaard();
                read_setnames();
                lstfndsets.Refresh();
                LBSetnames.SelectedItem = a;
                lstfndsets.SelectedItem = a;
                cbsetsel.SelectedItem = a;
            }
        }

        /// <summary>
        /// A double-click in the active list removes that overlay from the set.
        /// </summary>
        private void lbovlact_DoubleClick(object sender, EventArgs e)
        {
            verwijder_ovl_from();
            refresh_lb1();
        }

        /// <summary>
        /// Every tab switch rebuilds the overlay lists for cur_setname.
        /// </summary>
        private void advtabcntrol1_SelectedIndexChanged(object sender, EventArgs e)
        {
            refresh_lb1();
        }

        private void listBox1_SelectedIndexChanged_2(object sender, EventArgs e)
        {

        }

        private void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(cur_setname!=null && comboBox3.SelectedIndex!=-1) { save_set_form(); }
        }

        /// <summary>
        /// Item 0 shows the file-suffix label and box; any other item hides them. The choice is
        /// then saved.
        /// </summary>
        private void cboverschrijf_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cboverschrijf.SelectedIndex == 0)
            {
                label30.Visible = true;
                filesuffixtxt.Visible = true;
            }
            else
            {
                label30.Visible = false;
                filesuffixtxt.Visible = false;
            }
            save_set_form();
        }

        /// <summary>
        /// Saves on every keystroke once the box is not empty. Because each save reloads the form
        /// through lstfndsets, an empty box is never stored from here.
        /// </summary>
        private void filesuffixtxt_TextChanged(object sender, EventArgs e)
        {
            if (cur_setname != null && filesuffixtxt.Text.Length > 0)
            { save_set_form(); }
        }

        /// <summary>
        /// Writes the set record for cur_setname from the controls, but only while stepinit is true
        /// and a set name exists. Unselected combos get defaults; with overwrite item 0, an empty
        /// suffix becomes "output" and invalid file-name characters become underscores. The old
        /// line is removed and the rebuilt one, e.g. "1;003;Sales;1;Output;0;&lt;password
        /// field&gt;;1;0", is appended at the end of the list. Deselecting and reselecting
        /// lstfndsets then reloads the controls from the stored line.
        /// </summary>
        private void save_set_form()
        {
            if (stepinit && cur_setname != "" && cur_setname != null)
            {
                string curs = get_set_line(cur_setname);
                set_line_el = curs.Split(';');
                if (cbusepswd.SelectedIndex == -1) { cbusepswd.SelectedIndex = 0; }
                if (comboBox3.SelectedIndex == -1) { comboBox3.SelectedIndex = 1; }
                if (cboverschrijf.SelectedIndex == -1) { cboverschrijf.SelectedIndex = 1; }
                if (cboverschrijf.SelectedIndex == 0)
                {
                    if (filesuffixtxt.Text.Length == 0)
                    { filesuffixtxt.Text = "output"; }
                    filesuffixtxt.Text = GetSafeFilename(filesuffixtxt.Text);
                }
                string tusetemp = "0";
                if (cbusetempla.SelectedIndex == 1) { tusetemp = "1"; }

                ds.ovlsetsdb.Remove(curs);
                // Field order matches the getters: id, name, position, suffix, overwrite,
                // password, template flag and password choice. The id comes from textBox4, which
                // lstfndsets_SelectedIndexChanged filled from the old line.
                string tmpline = "1;" + textBox4.Text + ";" + cur_setname + ";" + comboBox3.SelectedIndex + ";" 
                                 +FB.SetVeldIn(filesuffixtxt.Text) + ";" + cboverschrijf.SelectedIndex + ";" 
                                 +FB.SetVeldIn(setpswd.Text)+ ";" + tusetemp +";"  +cbusepswd.SelectedIndex;
                ds.ovlsetsdb.Add(tmpline);
                int indx = lstfndsets.SelectedIndex;
                FB.IniFile(null);
                FB.Put_OVLDB(ds.ovlsetsdb);
                lstfndsets.SelectedIndex=-1;
                lstfndsets.SelectedIndex=indx;
            }
        }
        /// <summary>
        /// Splits at every character that is invalid in a Windows file name and joins the pieces
        /// with underscores, e.g. "Q1:2/3" becomes "Q1_2_3".
        /// </summary>
        public string GetSafeFilename(string filename)
        {
            string sanitised = string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));

            return sanitised;
        }


        /// <summary>
        /// Saves the set first so the template editor works on current values. Bewaard runs only
        /// when EmailSjabloon.Bewerken returns true.
        /// </summary>
        private void btnbewemail_Click(object sender, EventArgs e)
        {
            save_set_form();
            if (string.IsNullOrEmpty(cur_setname)) { return; }

            if (EmailSjabloon.Bewerken(cur_setname)) { Bewaard(); }

        }

        /// <summary>
        /// Item 0 disables the template editor button. After saving, choosing item 1 for a set
        /// whose Email_user_&lt;set&gt;.txt file is missing from localdir opens the editor at once.
        /// This file check is not gated by stepinit, so it also runs while a set is being loaded.
        /// </summary>
        private void cbusetempla_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbusetempla.SelectedIndex == 0) { btnbewemail.Enabled = false; }
            else { btnbewemail.Enabled = true; }
            save_set_form();
            if (cur_setname != "" && cur_setname != null)
            {
                string fullpat = localdir + "Email_user_" + cur_setname + ".txt";
                if (cbusetempla.SelectedIndex == 1 && !File.Exists(fullpat))
                { btnbewemail.PerformClick(); }
            }
        }

        /// <summary>
        /// Wired to comboBox3 in InitializeComponent. Item 1 enables the password box; any other
        /// item disables only the password label.
        /// </summary>
        private void comboBox3_SelectedIndexChanged_1(object sender, EventArgs e)
        {
            if (comboBox3.SelectedIndex == 1) { setpswd.Enabled = true; }
            else { lapdfopen.Enabled = false; }
            save_set_form();
        }

        /// <summary>
        /// An empty selection becomes item 1, which raises this handler again before the save
        /// below.
        /// </summary>
        private void cbusepswd_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbusepswd.SelectedIndex == -1) { cbusepswd.SelectedIndex = 1; }
            save_set_form();
        }

        /// <summary>
        /// Pressing Enter adds a set. stepinit and cur_setname are cleared first, so the control
        /// changes made inside btnaddset_Click do not write new values into the previous set's
        /// record. btnaddset_Click sets stepinit again only when the set is actually created.
        /// </summary>
        private void newsetname_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                stepinit = false;
                cur_setname = "";
                btnaddset.PerformClick(); // je aanroepen
                e.Handled = true;                      // markeer als afgehandeld
                e.SuppressKeyPress = true;             // voorkomt ding-geluid en extra input
            }
        }

        /// <summary>
        /// Leaving the password box, or pressing Enter in it, saves the set, so the password is
        /// stored without a separate button.
        /// </summary>
        private void setpswd_Leave(object sender, EventArgs e)
        {
            save_set_form();
        }
        private void setpswd_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return) 
            { 
                save_set_form();
                e.Handled = true;                      // markeer als afgehandeld
                e.SuppressKeyPress = true;             // voorkomt ding-geluid en extra input
            }
        }
        private void setpswd_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                e.Handled = true;                      // markeer als afgehandeld
                e.SuppressKeyPress = true;             // voorkomt ding-geluid en extra input
            }
        }

        /// <summary>
        /// Picks the file for a cover definition. The path goes to label39, which button21_Click
        /// stores as the cover's file, and a page preview goes to picselfile2. The folder is
        /// remembered in lower case under Library_covers.
        /// </summary>
        private void button26_Click(object sender, EventArgs e)
        {
            OFilDiag1.Filter = "PDF Document|*.pdf";
            OFilDiag1.InitialDirectory = ds.coverdir;
            OFilDiag1.Title = coverselect;
            OFilDiag1.Multiselect = false;
            OFilDiag1.FileName = "*.pdf";
            if (OFilDiag1.ShowDialog() == DialogResult.OK)
            {
                string fnm = OFilDiag1.FileName;
                label39.Text = fnm;
                FB.Page_proj_image(fnm, picselfile2, 1, "Name", label35);
                ds.coverdir = Path.GetDirectoryName(OFilDiag1.FileName.ToLower());
                FB.IniFile(null);
                FB.winivar("Overlay", "Library_covers", ds.coverdir);
            }
        }
        
        private void button24_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void button25_Click(object sender, EventArgs e)
        {

            FB.Start_url(faqurl);
        }
        //---covers---
        private void rebuild_covers()
        {
            // Reloads the cover lists and counters for the cover named in textBox5. For each
            // type-6 record it counts the definition and lists non-empty names. For the record
            // matching textBox5 it selects it, shows its file and preview, and sets coverfunc from
            // field 2, where "0" or "Front" means item 0. Type-7 lines naming that cover are
            // counted in used_covers. The final refresh_Coversused refills both lists for
            // cur_setname.
            string file = "";
            defined_covers = 0;
            used_covers_inset = 0;
            used_covers = 0;
            lbcovdefined2.Items.Clear(); lbcovactdet2.Items.Clear();
            if (ds.ovlsetsdb.Count < 1) { ds.ovlsetsdb = FB.Get_OvlDB();}
            foreach (string tmpl in ds.ovlsetsdb)
            {
                string[] ovl_line;
                if (tmpl.StartsWith("6;"))
                {
                    ovl_line = tmpl.Split(';');
                    defined_covers++;
                    if (ovl_line[1].Length > 0) { lbcovdefined2.Items.Add(ovl_line[1]); }
                    if (textBox5.Text == ovl_line[1])
                    {
                        used_covers_inset++;
                        lbcovdefined2.SelectedItem = ovl_line[1];
                        file = ovl_line[3];
                        label39.Text = file;
                        label39.Refresh(); textBox5.Refresh();
                        FB.Page_proj_image(file, picselfile2, 1, "NAME", label35);
                        if (ovl_line[2] == "0" || ovl_line[2] == "Front") { coverfunc.SelectedIndex = 0; }
                        else { coverfunc.SelectedIndex = 1; }
                        coverfunc.Refresh();
                        refresh_Coversused();
                    }
                }
                if (tmpl.StartsWith("7;"))
                {
                    ovl_line = tmpl.Split(';');
                    if (ovl_line[2] ==  textBox5.Text)
                        { used_covers++; }
                }
            }
            refresh_Coversused();
        }

        /// <summary>
        /// Deletes the cover named in textBox5 unless a type-7 line links it to any set; in that
        /// case a message names the cover and nothing changes. Only the last record starting
        /// "6;name;" is removed. An empty name only shows the no-selection message.
        /// </summary>
        private void button23_Click(object sender, EventArgs e)
        {
            if (textBox5.Text.Length == 0) {MessageBox.Show(nocoverselect, "RensaRio"); }
            if (textBox5.Text.Length > 0)
            {
                rebuild_covers();
                if (used_covers != 0)
                { MessageBox.Show(definedcovers + " : " + textBox5.Text + " " + coverinuse, "RensaRio"); return; }
                textBox5.Text = textBox5.Text.Replace(" ", "\u00A0");
                textBox5.Text = textBox5.Text.Replace(";", "\u00A0");
                string key = "6;" + textBox5.Text + ";";
                string tml = "";
                foreach (string line in ds.ovlsetsdb)
                {
                    if (line.StartsWith(key))
                    { tml = line; }
                }
                if (tml != "")
                { ds.ovlsetsdb.Remove(tml); }
                FB.Put_OVLDB(ds.ovlsetsdb);
                Bewaard();
                rebuild_covers();
            }
        }

        /// <summary>
        /// Update reuses the add path, which replaces an existing record with the same name.
        /// </summary>
        private void button22_Click(object sender, EventArgs e)
        {

            if (textBox5.Text.Length > 0)
            { 
                textBox5.Text = textBox5.Text.Replace(" ", "\u00A0");
                textBox5.Text = textBox5.Text.Replace(";", "\u00A0");
                button21.PerformClick();
            }

        }

        /// <summary>
        /// Adds or replaces the cover named in textBox5 as "6;name;function;file", with the
        /// function index from coverfunc and the file from label39. The last earlier record
        /// starting with the same "6;name;" is removed first. The delete button is disabled while
        /// this runs.
        /// </summary>
        private void button21_Click(object sender, EventArgs e)
        {
            if (textBox5.Text.Length > 0)
            {
                textBox5.Text = textBox5.Text.Replace(" ", "\u00A0");
                textBox5.Text = textBox5.Text.Replace(";", "\u00A0");
                button23.Enabled = false;
                int j = lbcovdefined2.Items.IndexOf(textBox5.Text);

                if (j != -1)
                {
                     lbcovdefined2.Items.RemoveAt(j);
                }
                string id = "6;" + textBox5.Text + ";";
                string tmp_line = "";
                foreach (string line in ds.ovlsetsdb)
                {
                    if (line.StartsWith(id))
                    { tmp_line = line; }
                }
                if (tmp_line != "")
                { ds.ovlsetsdb.Remove(tmp_line); }
                ds.ovlsetsdb.Add("6;" + textBox5.Text + ";" + coverfunc.SelectedIndex + ";"+label39.Text);
                FB.Put_OVLDB(ds.ovlsetsdb);
                Bewaard();
                rebuild_covers();
                button23.Enabled = true;

            }
        }

        /// <summary>
        /// Loads the clicked cover into the edit fields and preview. The record is found by the
        /// prefix "6;" plus the name with no trailing semicolon, so a shorter name also matches a
        /// longer one, and the last match wins. refresh_Coversused clears and refills the lists, so
        /// textBox5 and the selection are put back afterwards.
        /// </summary>
        private void lbcovdefined2_MouseClick(object sender, MouseEventArgs e)
        {
            string id = "";
            if (lbcovdefined2.SelectedIndex >-1)

            {
                string selovl = lbcovdefined2.SelectedItem.ToString();
                lbcovactdet2.SelectedIndex=-1;
                int sef=lbcovdefined2.SelectedIndex;
                textBox5.Text = selovl;
                string id1 = "6;" + selovl;
                foreach (string tmpl in ds.ovlsetsdb)
                {
                    if (tmpl.StartsWith(id1))
                    {
                        id = tmpl;
                    }
                }
                if (id != "")
                {
                    string[] ovl_line = id.Split(';');
                    label39.Text = ovl_line[3];
                    textBox5.Text = ovl_line[1];
                    if (ovl_line[2] == "0") { coverfunc.SelectedIndex = 0; }
                    else { coverfunc.SelectedIndex = 1; }
                    coverfunc.Refresh();
                    string s = coverfunc.SelectedItem.ToString();
                    coverfunc.Text = s;
                    coverfunc.Refresh();
                    FB.Page_proj_image(ovl_line[3], picselfile2, 1, "NAME", label35);

                    refresh_Coversused();
                    textBox5.Text = selovl;
                    lbcovdefined2.SelectedIndex = sef;
                }
            }

        }

        /// <summary>
        /// Index 3 is advtabdefcov in InitializeComponent's tab order, so both assignments select
        /// the same page.
        /// </summary>
        private void button20_Click(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 3;
            advtabcntrol1.SelectedTab = advtabdefcov;
        }

        /// <summary>
        /// Links the cover in textBox5 to cur_setname with a "7;set;cover" line, replacing the last
        /// line that starts with that text. Both names must be longer than three characters and a
        /// defined cover must be selected; otherwise nothing happens.
        /// </summary>
        private void button28_Click(object sender, EventArgs e)
        {
            string out1 = "";
            if (cur_setname.Length > 3 && textBox5.Text.Length > 3 && lbcovdefined2.SelectedIndex >-1)
            {
                string id = "7;" + cur_setname + ";" + textBox5.Text;
                foreach (string tmpl in ds.ovlsetsdb)
                {
                    if (tmpl.StartsWith(id))
                    {
                        out1 = tmpl;
                    }
                }
                if (out1 != "")
                { ds.ovlsetsdb.Remove(out1); }
                ds.ovlsetsdb.Add(id);
                FB.Put_OVLDB(ds.ovlsetsdb);
                Bewaard();
                refresh_Coversused();
            }
        }
        
        /// <summary>
        /// Unlinks the cover selected in lbcovactdet2 from cur_setname by removing the last line
        /// that starts with "7;set;cover". The list is stored only if such a line was found.
        /// </summary>
        private void button27_Click(object sender, EventArgs e)
        {
            if (lbcovactdet2.SelectedIndex > -1)
            {
                string out1 = "";
                string id = "7;" + cur_setname + ";" + lbcovactdet2.SelectedItem?.ToString();
                foreach (string tmpl in ds.ovlsetsdb)
                {
                    if (tmpl.StartsWith(id))
                    {
                        out1 = tmpl;
                    }
                }
                if (out1 != "")
                {
                    ds.ovlsetsdb.Remove(out1); FB.Put_OVLDB(ds.ovlsetsdb);
                    Bewaard();
                }
                refresh_Coversused();
            }
        }




        private void textBox6_TextChanged(object sender, EventArgs e)
        {
            refresh_Coversused();
        }

        /// <summary>
        /// Loads the linked cover clicked in lbcovactdet2 into the edit fields and clears the
        /// selection in the defined list. The record is matched by prefix as in
        /// lbcovdefined2_MouseClick. The clicked position is reselected after refresh_Coversused
        /// refills the lists.
        /// </summary>
        private void lbcovactdet2_MouseClick(object sender, MouseEventArgs e)
        {
            if (lbcovactdet2.SelectedIndex >-1)
            {
                lbcovdefined2.SelectedIndex = -1;
                int ctr = lbcovactdet2.SelectedIndex;
                string id = "";
                string key = lbcovactdet2.SelectedItem.ToString();

                foreach (string tmpl in ds.ovlsetsdb)
                {
                    if (tmpl.StartsWith("6;" + key))
                    {
                        id = tmpl;
                    }
                }
                if (id != "")
                {
                    string[] ovl_line = id.Split(';');
                    if (ovl_line.Length > 2)
                    {
                        label39.Text = ovl_line[3];
                        if (ovl_line[2] == "0") { coverfunc.SelectedIndex = 0; }
                        else { coverfunc.SelectedIndex = 1; }

                        coverfunc.Refresh();
                        string s = coverfunc.SelectedItem.ToString();
                        coverfunc.Text = s;
                        coverfunc.Refresh();
                        textBox5.Text = ovl_line[1];
                        FB.Page_proj_image(ovl_line[3], picselfile2, 1, "NAME", label35);
                        refresh_Coversused();
                        lbcovactdet2.SelectedIndex = ctr;
                    }
                }
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            advtabcntrol1.SelectedIndex = 2;
        }

        /// <summary>
        /// Makes the chosen set current for the cover tab and rebuilds both cover lists; lstfndsets
        /// and LBSetnames keep their own selections.
        /// </summary>
        private void cbsetsel_SelectedIndexChanged(object sender, EventArgs e)
        {
            cbsetsel.Text = cbsetsel.SelectedItem.ToString();
            cur_setname = cbsetsel.Text;
            refresh_Coversused();
        }

        /// <summary>
        /// Copies the selected cover name into textBox5, the name the cover buttons act on.
        /// </summary>
        private void lbcovdefined2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(lbcovdefined2.SelectedIndex>-1)
            { textBox5.Text=lbcovdefined2.SelectedItem.ToString(); }
        }

        private void lstfndsets_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Double-clicking a linked cover unlinks it; double-clicking a defined cover links it.
        /// </summary>
        private void lbcovactdet2_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            button27.PerformClick();
        }

        private void lbcovdefined2_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            button28.PerformClick();
        }



        /// <summary>
        /// Test helper behind btnsetid, which Advance_Load hides. It adds sets testnaam000 to
        /// testnaam124 through btnaddset, which stops adding at 100 sets without
        /// FB.license_feature7 and refuses names already present.
        /// </summary>
        private void btnsetid_Click(object sender, EventArgs e)
        {
            for (int x = 0; x < 125; x++)
            {
                newsetname.Text = "testnaam"+x.ToString("D3");
                btnaddset.PerformClick();
            }

        }

        private void button19_Click(object sender, EventArgs e)
        {
            FB.Start_url(faqlibrary);
        }

        /// <summary>
        /// Redraws the page starting at the scroll position. Maximum tracks the library size, and a
        /// WinForms scroll bar lets the user reach at most Maximum - LargeChange + 1. For example,
        /// with 20 files and LargeChange 8 the furthest start is 13, showing entries 13 to 19. The
        /// previous button is shown only above position 8.
        /// </summary>
        private void Scrollimag_ValueChanged(object sender, EventArgs e)
        {
            label42.Text = "";
            curfilea.Text = "";
            Scrollimag.Maximum = lbopenlib.Items.Count-4;
            Scrollimag.Maximum = lbopenlib.Items.Count;
            if (Scrollimag.Value > lbopenlib.Items.Count) {Scrollimag.Value = lbopenlib.Items.Count-4; }
            if (Scrollimag.Value < 0) { Scrollimag.Value = 0; }
            dispstart = Scrollimag.Value;
            if (Scrollimag.Value > 8) { button6.Visible = true; }
            else { button6.Visible = false; }

            proj_images(dispstart);
        }

        /// <summary>
        /// Leaving any set control saves the set; save_set_form itself checks stepinit and the set
        /// name.
        /// </summary>
        private void comboBox3_Leave(object sender, EventArgs e)
        {
            save_set_form();
        }

        private void cbusetempla_Leave(object sender, EventArgs e)
        {
            save_set_form();
        }

        private void cboverschrijf_Leave(object sender, EventArgs e)
        {
            save_set_form();
        }

        private void filesuffixtxt_Leave(object sender, EventArgs e)
        {
            save_set_form();
        }

        private void cbusepswd_Leave(object sender, EventArgs e)
        {
            save_set_form();
        }

        private void advtabdefset_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Stores the no-sample option and, when the library view already holds files, rebuilds it
        /// so sample.pdf appears or disappears. With an empty view, only the option is written.
        /// </summary>
        private void cbnosample_CheckedChanged(object sender, EventArgs e)
        {
            FB.IniFile(null);
            if (cbnosample.Checked) { FB.winivar("Opties", "Nosample", "1"); }
            else { FB.winivar("Opties", "Nosample", "0"); }
            if (ds.ovlsetsdb.Count < 1) { ds.ovlsetsdb =FB.Get_OvlDB(); }
            if (lbopenlib != null && lbopenlib.Items.Count > 0)
            {
                lbopenlib.Items.Clear();
                lbopenlib.Sorted = true;
                read_local_pdf_files();
                read_openlib(); check_openlib();
                proj_images(0);
            }
        }

        /// <summary>
        /// Page choices 4 and 7 show the custom page box with its labels; every other choice hides
        /// them. InitializeComponent also wires the combo's Click event here.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            
            if(comboBox1.SelectedIndex==4 | comboBox1.SelectedIndex == 7)
            {
                label8.Visible = true; label6.Visible = true; textBox3.Visible = true;
            }
            else 
            {
                label8.Visible = false; label6.Visible = false; textBox3.Visible = false;
            }
            
        }

        /// <summary>
        /// Advances the scroll bar by eight, and the value change redraws the thumbnails through
        /// Scrollimag_ValueChanged. Near the end it moves to Maximum - 8 instead: with 20 files, 8
        /// goes to 16, but from 16 the next step would pass 20, so it goes to 12. A negative
        /// result, as with 5 files, becomes 0. label32 shows the 0-based value here.
        /// </summary>
        private void button14_Click(object sender, EventArgs e)
        {
            int newval = Scrollimag.Value;
            if (newval+8 <= Scrollimag.Maximum) { newval = newval + 8; } 
            else {newval = Scrollimag.Maximum - 8;}
            if (newval >= Scrollimag.Maximum ) { newval = Scrollimag.Maximum - 7;}
            if (newval < 0) { newval = 0; }
            Scrollimag.Value = newval;
            label32.Text = Scrollimag.Value.ToString() + " of " + lbopenlib.Items.Count.ToString();
            label32.Refresh();
        }

        /// <summary>
        /// Moves the scroll bar back by eight, or to 0, which redraws through
        /// Scrollimag_ValueChanged.
        /// </summary>
        private void button18_Click(object sender, EventArgs e)
        {
            if (Scrollimag.Value > 7) {Scrollimag.Value = Scrollimag.Value -8; }
            else { Scrollimag.Value = 0; }
        }
    }
}
