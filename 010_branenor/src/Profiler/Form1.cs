/*
 * Main window of a program that keeps a list of email addresses, each with a profile record, plus
 * named sets whose text lives in RTF template files. Startup is gated twice. The constructor ends
 * the process if another copy already runs in the same session, before any control exists.
 * Form1_Load then loads settings, translations, profiles and sets, and runs a chain of license,
 * trial and offer prompts that can end the process. It restores the last address and set, builds
 * the explorer or classic layout, and hooks the Shown and Activated handlers. Static fields such
 * as current_email and the message texts are shared state that other code reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DebenuPDFLibraryDLL1611;
using ObneVio;

namespace RalviTra
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// With CharSet.Unicode the string lParam is marshalled as a UTF-16 pointer, so this
        /// overload suits messages that take a wide-character text argument.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        // Tweede SendMessage-overload: een IntPtr-waarde als lParam.
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Reads a 32-bit window value, such as the window style, at the given index; SetWindowLong
        /// below writes such a value back.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int index, int waarde);

        // Bij start: de controle-lijst vanzelf tonen, anders het akkoord.
        private void ConfirmBijStart()
        {
            // This can run after the form has been closed, and it then shows nothing.
            if (IsDisposed) return;
            if (Wachtwoordportaal.ChecklistVanzelf())
                ConfirmStartForm.Toon(this, true);
            else
                ConfirmAkkoordForm.BijStart(this);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this library object is created
        /// before Check_Active decides whether the process may continue.
        /// </summary>
        PDFLibrary qp = new PDFLibrary("Evriza.dll");

        /// <summary>
        /// Reset to empty each time button1_Click adds an address.
        /// </summary>
        string adresFilter = "";
        /// <summary>
        /// button1_Click turns this off while it clears the password box and sets the status, then
        /// restores it in a finally block, so those programmatic changes happen with editmode
        /// false.
        /// </summary>
        public bool editmode = false;
        // Alle setnamen (voor de zoekfilter boven de figuurkeuze)
        private List<string> alleSets = new List<string>();
        private string copytobutTekst = "";
        private System.ComponentModel.IContainer components = null;
        private DateTime snelTot = DateTime.MinValue;
        private string kopieAdres = "";
        private readonly List<Keuzeadres> _kiesAlle = new List<Keuzeadres>();
        private readonly ToolTip _tipKopie = new ToolTip();
        private string vkGroep = "bedrijf";
        private string vkHandtekening = "";
        /// <summary>
        /// Case-insensitive set that starts with four keys; keys that differ only in letter case
        /// count as one entry.
        /// </summary>
        private readonly HashSet<string> vkOpen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "adr", "set", "hs", "hs/vast" };
        private bool vkEersteKeer = true;
        private string vkVorigeZoek = "";

        /// <summary>
        /// Set in Form1_Load when the welcome dialog is shown. The two flags below keep that
        /// dialog's outcome: demo chosen, or neither demo nor tour chosen.
        /// </summary>
        private bool _welkomGetoond;
        private bool _demoNaWelkom;
        private bool _akkoordNaWelkom;
        /// <summary>
        /// Filled in Form1_Load from FB.IniFile(null) and kept static so other classes can read it.
        /// </summary>
        public static string regkey;
        /// <summary>
        /// Holds the lowercased address typed by the user or selected in the list; button1_Click
        /// and the demo reload overwrite it.
        /// </summary>
        public static string current_email;
        public static string current_label;
        public static int changes;
        public static int password_cnt;
        public static Point mypoint;
        /// <summary>
        /// Message texts shown by button1_Click; pfmailer and pfmaildub are appended after the
        /// address being added.
        /// </summary>
        public static string teveeladr;
        public static string teveellab;
        public static string pfmaildub;
        public static string pfmailer;
        public static string pffaq;
        public static string httpevriza;
        public static string copytoclip;
        public static bool ToonDemoAfsluiting;
        /// <summary>
        /// Set true in Form1_Load when the user picks the Confirm choice after a trial or offer is
        /// activated.
        /// </summary>
        public static bool OpenConfirm;

        private int verborgenTotOrg;

        private Timer storingTimer;

        private string wachtwoordOpenVoor;

        public static string[] act_dets;

        /// <summary>
        /// Static, so code without a reference to the form can call it; Form1_Load points it at
        /// NaNieuwsBuitenBewaren of the form being loaded.
        /// </summary>
        private static Action naBewarenVanBuiten;
        private Label hintEditor;
        private bool wwBezig;
        private Button btnUitleg;
        private Button btnSignSets;
        private Panel kaartAdres;
        private Panel kaartSet;
        private Panel kaartTag;
        private Panel kaartSjabloon;
        private Panel detailVlak;
        private Label lblTelling;
        private Label lblAdresRegel;
        private CheckBox chkPswd;
        private CheckBox chkPortaal;
        private LinkLabel lnkPortaal;
        private TextBox zoekSet;
        private Label legeAdres;
        private Label legeSets;
        private Label tagUitleg;
        private LinkLabel linkUitleg;
        private Timer kopieerTimer;
        private bool uiBezig;
        private const int PAD = 16;
        private const int TOP = 52;
        private const int KAART_MIN = 348;
        private const int KAART_MAX = 460;
        private const int KAART_NOM = 556;
        private const int SJABLOON_NOM = 280;
        private const int HOOGTE_NOM = 920;
        private const int HOOGTE_MIN = 580;
        private const int BREEDTE_MIN = 1108;
        private bool indelingKlaar;
        private Button button1;
        private ListBox emaillst;
        private Button button2;
        private Label label1;
        private Label label2;
        private ComboBox status;
        private TextBox tbpswd;
        private PictureBox pbeye;
        private TextBox inpemail;
        private Panel panel1;
        private Label label6;
        private Panel panel2;
        private Label label5;
        private Label label7;
        private Label label8;
        private ListBox lbteksten;
        private ListBox lblabels;
        private Label label3;
        private Button button5;
        private Button button6;
        private TextBox textBox1;
        private Label whenact;
        private Label label11;
        private Panel panel3;
        private Label label14;
        private Label howtouse;
        private Label label12;
        private PictureBox pictureBox1;
        private Panel panel4;
        private Label label13;
        private Button button4;
        private ListBox Profiles;
        private RichTextBox lbtekst;
        private Label label4;
        private Panel panel5;
        private PictureBox pictureBox2;
        private Button button3;
        private Bewaarmelder ChangeSaved;
        private Button button7;
        private Label howtousec;
        private static bool portaalSleutelAangemeld;
        private LinkLabel lnkVwo;
        private Rectangle portaalVakLaag;
        private Rectangle portaalVakHoog;
        private int portaalVakOuderBreed;
        private LinkLabel lnkOvernemen;
        private CheckBox chkAanvraag;
        private bool portaalProefAanbod;
        /// <summary>
        /// SNEL_UREN is a fraction of an hour: 0.015 hours is 54 seconds.
        /// </summary>
        private const int SNEL_MINUTEN = 30;
        private const double SNEL_UREN = 0.015;
        private Timer ontvangerTimer;
        private bool _vwoOpvangen;
        private static bool orgGecontroleerd;
        private static bool vwoBijStartGevraagd;
        private static bool activatieBezig;
        private LinkLabel lnkBewerk;
        private Button btnVernieuw;
        private Button btnAdresbeheer;
        private Button btnConfirm;
        private LinkLabel lnkOrg;
        private LinkLabel lnkIk;
        private LinkLabel vkLnkReserve;
        private Label lblHsetKop;
        private ComboBox cbHset;
        private LinkLabel lnkTekenStand;
        private Label lblCc;
        private Label lblBcc;
        private TextBox tbCc;
        private TextBox tbBcc;
        private Button btnCcKies;
        private Button btnBccKies;
        private Label lblKopieInfo;
        private ToolStripDropDown _kiesPopup;
        private TextBox _kiesZoek;
        private ListBox _kiesLijst;
        private Label _kiesLeeg;
        private TextBox _kiesVak;
        private string kopieOpenVoor;
        public static string IndelingVanStart;
        private bool verkenner;
        private bool adresGeraden;
        private Panel vkVlak;
        private Panel vkBalk;
        private Panel vkLabelBalk;
        private Panel pgAdres;
        private Panel pgSet;
        private SplitContainer vkSplit;
        private TreeView boom;
        private TextBox vkZoek;
        private Label vkLabelKop;
        private Label vkSetKop;
        private Label vkSetSub;
        private Label vkMailKop;
        private TextBox vkMailVb;
        private FlowLayoutPanel pgInfo;
        private FlowLayoutPanel vkGroepKeus;
        private Label infoKop;
        private Label infoSub;
        private Label infoTekst;
        private Button vkKnopIndeling;
        private Button vkKnopNieuw;
        private Button vkKnopVernieuw;
        private Button vkKnopBrief;
        private Button vkKnopConfirm;
        private Button vkKnopToevoegen;
        private Button vkPoortKnop;
        private Label vkPoortTekst;
        private LinkLabel lnkOrgUitleg;
        private ConfirmOverzicht vkConfirm;
        private ContextMenuStrip vkMenu;
        private Font vkVet;
        private Font vkKlein;
        private bool vkBezig;
        private bool vkGepland;
        private bool vkInKeuze;
        private TreeNode vkRechtsKlik;
        private bool vkNetAangewezen;
        private string vkVoorZoeken;
        private LinkLabel vkLnkNieuw;
        private Timer proefritTimer;
        private DateTime proefritTot;
        private bool proefritBezig;
        private LinkLabel[] vkDelen;
        private bool vkVlakBezig;
        private bool vkVlakGepland;
        private AdresForm.Uitkomst vkKeuzeVooraf;
        private Button btnNaarVerkenner;

        /// <summary>
        /// Check_Active runs before InitializeComponent, so a second copy exits before any window
        /// or control is created.
        /// </summary>
        public Form1()
        {
            Check_Active();
            InitializeComponent();
        }

        /// <summary>
        /// Shows the saved-changes indicator, passing null; button1_Click calls it right after the
        /// address dialog is accepted.
        /// </summary>
        void start_timer()
        {
            ChangeSaved.Toon(null);
        }

        /// <summary>
        /// Counts running copies of this program in the current session. Because the count includes
        /// this process, a value above 1 means another copy is running. With the debugger attached
        /// the check is skipped entirely.
        /// </summary>
        static void Check_Active()
        {
            // In debug-modus nooit afsluiten.
            if (!Debugger.IsAttached)
            {
                Process MyProcess = Process.GetCurrentProcess();

                Process[] allProcess = Exemplaren(MyProcess);
                // Only processes in this logon session count, so copies run by other users in
                // their own sessions do not block this one.
                int instance = Array.FindAll(allProcess, prc => prc.SessionId == MyProcess.SessionId).Length;

                // Vlag /wissel: kort wachten tot het oude exemplaar weg is (hooguit 10 sec).
                if (instance > 1 && Array.Exists(Environment.GetCommandLineArgs(),
                        a => a.TrimStart('/', '-').Equals("wissel", StringComparison.OrdinalIgnoreCase)))
                {
                    for (int poging = 0; poging < 100 && instance > 1; poging++)
                    {
                        System.Threading.Thread.Sleep(100);
                        instance = Array.FindAll(Exemplaren(MyProcess),
                            prc => prc.SessionId == MyProcess.SessionId).Length;
                    }
                }
                // Example: two copies in the session with no flag gives instance 2, and the
                // process ends here with code 111 before any form exists.
                if (instance > 1)
                {
                    Environment.Exit(111);
                }
            }
        }

        // Onder Mono heten de andere exemplaren naar de runtime (mono, mono-sgen): hun opdrachtregel noemt dit programma.
        static Process[] Exemplaren(Process ik)
        {
            Process[] zelfde = Process.GetProcessesByName(ik.ProcessName);
            if (Type.GetType("Mono.Runtime") == null) return zelfde;
            string exe = Assembly.GetExecutingAssembly().Location;
            return zelfde.Concat(Process.GetProcesses().Where(p => zelfde.All(z => z.Id != p.Id) && Opdrachtregel(p).Contains(exe))).ToArray();
        }

        /// <summary>
        /// /proc/&lt;pid&gt;/cmdline holds the arguments separated by NUL characters, so the split
        /// yields one element per argument. If the read fails, for example because the process has
        /// ended or /proc is missing, the result is an empty array and that process is not counted.
        /// </summary>
        static string[] Opdrachtregel(Process p)
        {
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0'); } catch (Exception) { return new string[0]; }
        }

        // Getypt adres toevoegen aan de lijst
        private void button1_Click(object sender, EventArgs e)
        {
            // With 20 or more addresses already listed and the feature flag off, nothing is added.
            // Example: at 19 addresses a 20th is accepted, and a 21st is refused.
            if (emaillst.Items.Count > 19 && !ObneVio.FB.license_feature8)
            {
                MessageBox.Show(teveeladr, "RalviTra");
                return;
            }

            // Lowercased before use, so the list entry, the registry key and the profile record
            // all use the same form.
            current_email = inpemail.Text.ToLower();

            if (!EmailVerify(current_email))
            {
                MessageBox.Show(current_email + " " + pfmailer, "RalviTra");
                return;
            }

            // A list hit alone is not trusted. If the registry has no entry, the list is rebuilt
            // from the profiles and checked again. Only if the address is still listed is the
            // duplicate message shown; otherwise adding goes on.
            int adrOud = emaillst.FindStringExact(current_email);
            if (adrOud != -1)
            {
                // Al in de lijst. Staat het ook in het register: melden dat het er al is.
                // Anders de lijst opnieuw vullen en nog eens kijken.
                string adrReg = FB.linivar(@"\Profiles\Emailadr\" + current_email, current_email, "");
                Wachtwoordportaal.Log("toevoegen " + current_email + ": al in lijst (" + emaillst.Items.Count +
                    " items), in register=" + (adrReg != "").ToString());
                if (adrReg != "")
                {
                    MessageBox.Show(current_email + " " + pfmaildub, "RalviTra");
                    return;
                }
                vul_emaillst_from_profiles();
                WerkSchermBij();
                if (emaillst.FindStringExact(current_email) != -1)
                {
                    MessageBox.Show(current_email + " " + pfmaildub, "RalviTra");
                    return;
                }
            }

            // Naam, bedrijf, laag en afdeling: vooraf gekozen of via het adresformulier.
            AdresForm.Uitkomst keuze = vkKeuzeVooraf;
            // A choice made beforehand in vkKeuzeVooraf skips the dialog. Cancelling the dialog
            // returns before anything is saved or cleared.
            if (keuze == null)
            { using (AdresForm lv_aform = new AdresForm(current_email, null))
              {
                if (lv_aform.ShowDialog(this) != DialogResult.OK) return;
                keuze = lv_aform.Keuze;
              }
            }
            start_timer();
            // Runs while tbpswd still holds the old text, before the fields are reset below.
            BewaarOpenWachtwoord();
            bool adrEdit = editmode;
            editmode = false;
            // The finally block restores editmode and clears wachtwoordOpenVoor even if setting
            // the status throws.
            try
            {
                tbpswd.Text = "";
                status.SelectedIndex = 1;
            }
            finally
            {
                editmode = adrEdit;
                wachtwoordOpenVoor = null;
            }
            // uiBezig is raised around clearing the input, so handlers that watch inpemail can
            // tell this change apart from typing.
            uiBezig = true;
            inpemail.Text = "";
            uiBezig = false;
            adresFilter = "";

            string deflabel = "nolabel";
            string dlstat;
            // Status index 0 gives "0" and any other index gives "1"; at this point the index was
            // just set to 1 above.
            if (status.SelectedIndex == 0)
            {
                dlstat = "0";
                status.SelectedIndex = 0;
            }
            else
            {
                dlstat = "1";
                status.SelectedIndex = 1;
            }

            // Nine semicolon-separated fields: address, label "nolabel", encoded password, MD5
            // hash of the password text, status, an empty field and three fixed words. tbpswd was
            // just cleared, so both password fields come from an empty string.
            string newdata = current_email + ";" + deflabel + ";" + Wachtwoordveld.VeldIn(tbpswd.Text) + ";" + FB.MD5Hash(tbpswd.Text) + ";" + dlstat + ";;Future use;Directory;MetOfZonder";
            Profiles.Items.Add(newdata);

            // Mono meldt een nieuwe keuze als het adres voor het gekozen adres in de gesorteerde lijst komt (en zet current_email om)
            emaillst.SelectedIndex = -1;
            emaillst.Items.Add(current_email);
            // Writes the whole Profiles list, which now includes the new record.
            email_adresses_save(Profiles);

            // Gegevens bij het adres bewaren; uit het adresboek ook in het portaal zetten.
            Wachtwoordportaal.ZetGegevens(current_email, new Wachtwoordportaal.AdresGegevens
            {
                Naam = keuze.Naam,
                Bedrijf = keuze.Bedrijf,
                Laag = keuze.Laag,
                AfdelingId = keuze.AfdelingId,
                Afdeling = keuze.Afdeling,
                Mag = true
            });
            // Pushed to the portal only when the choice came from the address book and the portal
            // is ready. A failure shows the returned message, a deferred push shows it in the
            // notifier, and a success that reports another location shows that text.
            if (keuze.InAdresboek && PortaalKlaarVoorGebruik())
            {
                string ledenMsg;
                if (!Wachtwoordportaal.Toevoegen(current_email, keuze.Naam, keuze.Bedrijf, keuze.Laag, keuze.AfdelingId, out ledenMsg))
                    MessageBox.Show(ledenMsg, Tekst("TITSENDREADY", "Evriza SendReady"));
                else if (Wachtwoordportaal.LaatsteUitgesteld)
                    ChangeSavedTonen(ledenMsg);
                else if (Wachtwoordportaal.LaatsteElders.Length > 0)
                    MessageBox.Show(Wachtwoordportaal.LaatsteElders, Tekst("TITSENDREADY", "Evriza SendReady"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Reloads the profiles and then selects the new address; if it cannot be found,
            // nothing is selected.
            HerlaadProfielen(current_email);
            int nieuwIx = emaillst.FindStringExact(current_email);
            if (nieuwIx != -1) emaillst.SetSelected(nieuwIx, true);
            // Melden dat het wachtwoord uit het portaal overgenomen is
            try
            {
            // When the portal reports "klaar", the profile is reloaded once more. If the stored
            // data is marked as coming from the portal, the notifier says its password was taken
            // over. An exception here is only logged, and the address stays added.
            if (Wachtwoordportaal.LaatsteStand == "klaar")
            {
                HerlaadProfielen(current_email);
                if (Wachtwoordportaal.IsPortaal(Get_Profile_data(current_email)))
                    ChangeSavedTonen(string.Format(Tekst("SR_PORTAAL_TERUG_ADRES", "{0} stond al in het portaal van uw licentie; het wachtwoord is overgenomen."), current_email));
            }
            }
            catch (Exception lv_ex) { Wachtwoordportaal.Log("toevoegen " + current_email + ": herladen na 'klaar' mislukte: " + lv_ex.Message); }
        }

        /// <summary>
        /// Eigen icoon als venster-icoon, uit de ingebedde resource.
        /// </summary>
        private void ZetEigenIcoon()
        {
            try
            {
                // The resource name is the default namespace plus the file name. A missing
                // resource gives null and keeps the default icon, and any other error is ignored.
                using (Stream lv_ico = GetType().Assembly.GetManifestResourceStream("RalviTra.sendready.ico"))
                    if (lv_ico != null) this.Icon = new System.Drawing.Icon(lv_ico);
            }
            catch (Exception) { }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            ZetEigenIcoon();
            // De regkeynaam komt uit FB.IniFile(null)
            regkey = FB.IniFile(null);
            naBewarenVanBuiten = new Action(NaNieuwsBuitenBewaren);

            FB.Run_postinstall_check();

            // The Country setting, default "001", is read twice: once to set up translations
            // through FB.trinit and once into ds.cur_land.
            string uselang = FB.linivar("Opties", "Country", "001");
            ds.cur_land = FB.linivar("Opties", "Country", "001");
            int cur_input_lang = FB.trinit(uselang);

            FB.Program_version_date("Version_SendReady", get_asm_date());
            FB.Program_use_count("Version_SendReady");

            TranslateKW();

            this.Text = FB.Add_Version(this.Text, 80);
            // Build-stempel naast de titel
            try { this.Text += "  build " + System.IO.File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString("dd-MM HH:mm"); } catch (Exception) { }

            // The first size is derived from panel5 and lbtekst; the saved placement read next and
            // HerstelMaat later can change it.
            this.Width = panel5.Left + panel5.Width + 30;
            this.Height = panel5.Top + lbtekst.Height + 53;

            ObneVio.FB.form_locatie_get(this, "SendReady");

            // Profiles is filled and emaillst is built from it before Profiles is switched to
            // sorted order.
            email_adresses_load(Profiles);

            vul_emaillst_from_profiles();
            Profiles.Sorted = true;

            // sets in de lijst tonen
            VulSetLijst(lblabels);
            lblabels.Refresh();
            lblabels.ResumeLayout();
            lblabels.Sorted = true;
            HerstelOntbrekendeSjablonen();

            // Loads the license state before the feature flags below are read.
            FB.Get_license_info();

            bool slOff = FB.license_feature6;
            bool slFaxes = FB.license_feature7;
            bool srRegels = FB.license_feature8;
            // Without the feature the process can only continue with srRegels true. It gets there
            // by taking a free slot, starting a trial, or accepting offer "14". Every other path
            // reaches Environment.Exit(0), either at the slot step, the offer step, or the final
            // gate message.
            if (!srRegels)
            {
                // SendReady op de licentie: een vrije plek nemen, anders afsluiten.
                string lv_intelVerbruik;
                if (EvrizaCloudLicense.SendReadyOpLicentie())
                {
                    if (EvrizaCloudLicense.SendReadyPlekkenVrij() > 0)
                    {
                        if (MessageBox.Show(
                            Tekst("SR_PLEK_VRAAG", "SendReady zit in uw licentie en er is een SendReady-plek vrij." +
                                System.Environment.NewLine + System.Environment.NewLine +
                                "Wilt u die plek nu nemen? SendReady werkt daarna meteen op deze computer."),
                            "Evriza SendReady", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                            == DialogResult.Yes)
                        {
                            if (FB.SendReadyPlekNemen(out lv_intelVerbruik))
                                srRegels = true;
                            else
                                MessageBox.Show(lv_intelVerbruik, "Evriza SendReady");
                        }
                    }
                    else
                        MessageBox.Show(FB.SendReadyPlekVolTekst(), "Evriza SendReady");
                    // Reached whether the user declined, taking the slot failed, or no slot was
                    // free; in each case the program stops.
                    if (!srRegels) System.Environment.Exit(0);
                }
                // Proefperiode aanbieden (niet bij licentietype 0).
                if (FB.SendReadyTrialBeschikbaar() && FB.license_type != "0")
                {
                    string lv_q = Tekst("SR_TRIAL_VRAAG",
                        "Evriza SendReady is nog niet actief op deze licentie." +
                        System.Environment.NewLine + System.Environment.NewLine +
                        "Wil je SendReady 30 dagen gratis proberen op deze computer?" +
                        System.Environment.NewLine + "(eenmalig; je huidige licentie blijft ongewijzigd)");
                    if (MessageBox.Show(lv_q, "Evriza SendReady",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        string lv_fout;
                        if (FB.SendReadyTrialActiveer(out lv_fout))
                        {
                            srRegels = true;
                            // License info is read again so the rest of startup sees the activated
                            // state; a failure to reload is ignored.
                            try { FB.Get_license_info(); } catch (Exception) { }
                            if (Proefkeuze.Toon(null) == Proefkeuze.Keuze.Confirm)
                                OpenConfirm = true;
                        }
                        else
                            MessageBox.Show(lv_fout, "Evriza SendReady");
                    }
                }
                // Aanbod "14": SendReady laten meelopen met de proefperiode.
                if (!srRegels && FB.SendReadyAanbod() == "14")
                {
                    string lv_q14 = Tekst("DASHB_SR_VRAAG14",
                        "Evriza SendReady is een apart product en geen onderdeel van PDF Creator." +
                        System.Environment.NewLine + System.Environment.NewLine +
                        "Wil je SendReady laten meelopen met je proefperiode?");
                    if (MessageBox.Show(lv_q14, "Evriza SendReady",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        string lv_fout14;
                        if (FB.SendReadyAanbodActiveer(out lv_fout14))
                        {
                            srRegels = true;
                            try { FB.Get_license_info(); } catch (Exception) { }
                            // The choice dialog is shown only when Startstap.StapBij returns an
                            // empty string, and that choice decides OpenConfirm.
                            if (Startstap.StapBij(this) == "" &&
                                Proefkeuze.Toon(null) == Proefkeuze.Keuze.Confirm)
                                OpenConfirm = true;
                        }
                        else
                            MessageBox.Show(lv_fout14, "Evriza SendReady");
                    }
                    if (!srRegels) System.Environment.Exit(0);
                }
                if (!srRegels)
                {
                    string lv_gate = Tekst("SR_GATE",
                        "Evriza SendReady is niet actief op deze licentie." +
                        System.Environment.NewLine + System.Environment.NewLine +
                        "Gebruik de SendReady-installer voor een proefperiode van 14 dagen," +
                        System.Environment.NewLine + "of neem contact op via support@sendready.example " +
                        "voor een SendReady-licentie.");
                    MessageBox.Show(lv_gate, "Evriza SendReady");
                    System.Environment.Exit(0);
                }
            }
            // Onboarded is written only when the user picks "don't show again", the tour or the
            // demo. Closing the dialog any other way shows it again at the next start.
            if (FB.linivar("SendReady", "Onboarded", "0") != "1" && Startstap.StapBij(this) == "")
            {
                _welkomGetoond = true;
                using (WelkomForm lv_hw = new WelkomForm())
                {
                    lv_hw.ShowDialog(this);
                    if (lv_hw.NietMeerTonen || lv_hw.Rondleiding || lv_hw.Demo)
                        FB.winivar("SendReady", "Onboarded", "1");
                    _demoNaWelkom = lv_hw.Demo;
                    _akkoordNaWelkom = !lv_hw.Demo && !lv_hw.Rondleiding;
                    if (lv_hw.Labels)
                        ToonUitleg();
                    if (lv_hw.Rondleiding)
                        Startstap.Start("IxveNo.exe", "rsr");
                }
            }
            MaakSetKeuze();
            ds.lastemail = FB.linivar("Profiler", "LastEmail", "NoEmailSelected");
            ds.lastlabel = FB.linivar("Profiler", "LastLabel", "NoLabelSelected");
            Create_emailBody();
            // Setting SelectedItem to a value missing from the list leaves the index at -1, which
            // triggers the fallbacks below.
            emaillst.SelectedItem = ds.lastemail;
            lblabels.SelectedItem = ds.lastlabel;
            // Example: a stored last address that was deleted leaves no selection, so the first
            // address is chosen, its data loaded, and adresGeraden records that it was a guess.
            if (emaillst.SelectedIndex < 0 && emaillst.Items.Count > 0)
            {
                emaillst.SelectedIndex = 0; // eerste adres actief
                adresGeraden = true;
                ds.lastemail = emaillst.Items[0].ToString();
                current_email = ds.lastemail;
                Get_all_data_of(current_email);
            }
            if (lblabels.SelectedIndex < 0 && lblabels.Items.Count > 0)
            {
                lblabels.SelectedIndex = 0;
                ds.lastlabel = lblabels.Items[0].ToString();
            }
            // Example: set "Offerte" gives localdir + "Email_user_Offerte.rtf". With no sets at
            // all the default "NoLabelSelected" stays and that file name is used.
            ds.emailbody = localdir + "Email_user_" + ds.lastlabel + ".rtf";
            LaadSjabloon(ds.emailbody);
            Profiles.Refresh();

            // Verkenner-indeling of de klassieke indeling met een knop naar de verkenner
            verkenner = KiesVerkenner();
            // The modern layout is always built, then either the explorer layout on top of it or a
            // button that leads to the explorer.
            MaakModerneIndeling();
            if (verkenner)
                MaakVerkennerIndeling();
            else
                MaakKnopNaarVerkenner();
            HerstelMaat();

            // The saved placement is read again after the layout code has run, so it is applied on
            // top of whatever that code set.
            ObneVio.FB.form_locatie_get(this, "SendReady");
            if (FB.linivar("SendReady", "Maximized", "0") == "1")
                WindowState = FormWindowState.Maximized;
            // Shown handlers run once, in the order subscribed; the Activated and Deactivate
            // handlers run each time the window gains or loses focus.
            Shown += Form1_FirstShown;
            Shown += Form1_TekenklaarAdres;
            bool naDemo = ToonDemoAfsluiting;
            Shown += Form1_NaTekenstand;
            Shown += (s, ev) => vkZetFocus = true;
            Activated += Form1_ActivatedHerlaad;
            Activated += Form1_ActivatedVernieuw;
            Activated += Form1_BezwaarAnker;
            Deactivate += Form1_BezwaarAnker2;
            // Started last, after the lists, layout and event handlers are in place.
            PortaalStartAchtergrond();
        }

        /// <summary>
        /// Het demo-profiel herstellen als het ontbreekt, maar alleen als de demo al eerder gemaakt was
        /// en niet bewust verwijderd is.
        /// </summary>
        private void VerversNaExterneDemo()
        {
            try
            {
                // Nothing to do while the demo address is listed, or after the user removed the
                // demo on purpose.
                if (emaillst.FindStringExact("support@vendor.example") >= 0) return;
                if (FB.linivar("SendReady", "DemoProfielVerwijderd", "0") == "1") return; // bewust opgeruimd
                // Alleen herstellen als de demo eerder gemaakt is.
                string lv_h = FB.linivar(@"\Profiles\Emailadr\support@vendor.example", "support@vendor.example", "");
                // A registry entry means the demo existed, so it is restored. Without one,
                // restoring needs either the DemoGemaakt flag or the demo document in the user's
                // Documents folder.
                if (lv_h == "")
                {
                    bool lv_bestaat = FB.linivar("SendReady", "DemoGemaakt", "0") == "1";
                    if (!lv_bestaat)
                    {
                        try
                        {
                            lv_bestaat = System.IO.File.Exists(System.IO.Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SendReady-demo.docx"));
                        }
                        catch { }
                    }
                    if (!lv_bestaat) return;
                }
                SendReadyDemo.HerstelProfiel();
                // After the restore the registry entry is checked again. If it is still missing,
                // the lists are left as they are.
                if (FB.linivar(@"\Profiles\Emailadr\support@vendor.example", "support@vendor.example", "") == "") return; // herstel mislukt: lijst niet ophalen
                HerlaadNaDemo();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Demo-profiel (terug) in beeld: adreslijst, demo-set en het scherm eromheen.
        /// </summary>
        private void HerlaadNaDemo()
        {
            // Reloads in dependency order: stored profiles, then the address list built from them,
            // then the sets. It then selects the demo address and loads its data, selects the demo
            // set by name, and refreshes the screen. An exception stops the reload where it is and
            // is ignored.
            try
            {
                email_adresses_load(Profiles);
                vul_emaillst_from_profiles();
                VulSetLijst(lblabels);
                int emIx = emaillst.FindStringExact("support@vendor.example");
                if (emIx >= 0)
                {
                    emaillst.SetSelected(emIx, true);
                    current_email = "support@vendor.example";
                    Get_all_data_of(current_email);
                }
                int setIx = lblabels.FindStringExact(SendReadyDemo.DemosetNaam());
                if (setIx >= 0) lblabels.SetSelected(setIx, true);
                WerkSchermBij();
            }
            catch (Exception) { }
        }

    }
}
