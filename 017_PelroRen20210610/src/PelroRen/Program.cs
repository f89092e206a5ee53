/*
 * Runs a one-off maintenance pass for the Evriza tools and then exits. Main first checks that
 * ObneVio.dll is present and that no other copy of the program is running in this session. It then
 * loads ini values and translations and decides, from the command-line switches and the stored
 * check date, whether to run the daily round. That round covers printer, Office, file, license,
 * version and cloud checks. The order matters: Get_ini_vars fills AppState before Check_on_Daily
 * reads checkdated, translations load before any message uses them, and Write_ini_back runs last
 * to save the dates for the next run.
 */
using ObneVio;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PelroRen
{
    class Program
    {
        /// <summary>
        /// Set by the DAILY switch, or by Check_on_Daily when the stored check date is not today;
        /// it gates the whole daily block in Main.
        /// </summary>
        static bool daily = false;		// Dagelijkse Controleronde
        /// <summary>
        /// Read only in Main to trigger the letterhead sync; set by DAILY and REFRESH.
        /// </summary>
        static bool refresh = false;
        /// <summary>
        /// Also triggers the letterhead sync in Main; set by DAILY, REFRESH, DROPFILES and
        /// CHECKUPDATES.
        /// </summary>
        static bool dropfiles = false;
        /// <summary>
        /// Set only by CHECKUPDATES; together with daily it decides whether Check_Version_files
        /// runs.
        /// </summary>
        static bool check_for_upd = false;
        static bool cloudreset = false;     // EvrizaCloudReset verzoek wissen en terug naar CryptoLicensing
        /// <summary>
        /// Folder of the running executable, used to find ObneVio.dll, Evriza_Settings.Dat and
        /// RalriRel.exe; a path ending in "Release" also suppresses the missing-files message.
        /// </summary>
        static readonly string AppDir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
        static readonly string nl = Environment.NewLine;
        /// <summary>
        /// Set to 1 when the daily file check reports missing files.
        /// </summary>
        static int fileerrors = 0;
        public static string teststr ="";

        /// <summary>
        /// P/Invoke to secur32 GetUserNameEx; userNameSize passes the buffer capacity in and the
        /// written length out, and a nonzero byte result means success.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern byte GetUserNameEx(int nameFormat,
                System.Text.StringBuilder userName,
                ref int userNameSize);

        static void Main(string[] args)
        {
            ObneVio.Handtekening.Controleer();
            ObneVio.Foutvanger.Installeer("PelroRen", false);

            // wenn ObneVio noch nicht vorhanden ist dann Fehler und Programm wird gestoppt
            string fn = System.IO.Path.Combine(AppDir, "ObneVio.dll");
            // Exit code 333 marks a missing library; the message puts the path directly after
            // "Application ended." with no separator.
            if (!System.IO.File.Exists(fn))
            {
                MessageBox.Show("Evriza system is not installed !"
                                    + Environment.NewLine + "Application ended."
                                    + fn,
                                    "PelroRen"
                                    );
                Environment.Exit(333);
            }

            FB.IniFile();
            FB.notify_as_toast = true;
            // Switches are parsed only after the ini setup, and they only set the static flags
            // read further down.
            get_parms(args);

            // /CLOUDRESET : cloud-licentie wissen en terug naar CryptoLicensing
            if (cloudreset)
            {
                // An empty result means nothing was erased, which picks the first message text;
                // Main then exits before any other check runs.
                string wat = ObneVio.EvrizaCloudLicense.TestReset();
                MessageBox.Show(wat == ""
                                ? "Deze installatie stond al op CryptoLicensing; er was niets te wissen."
                                : "Terug op CryptoLicensing." + nl + nl + "Gewist: " + wat,
                                "PelroRen");
                Environment.Exit(0);
            }

            // Exits with code 111 when another instance runs in the same session, before any ini
            // value is read or written.
            Check_Active();
            // Must precede Get_Translations, which uses the CountryCode read here, and
            // Check_on_Daily, which uses checkdated.
            Get_ini_vars();
            Get_Translations();

            // The result is kept in AppState: Check_Version_files returns early when offline, and
            // Write_ini_back moves LOdate to today only when online.
            AppState.online = FB.Test_online_services();
            // May switch daily on even when no DAILY argument was given.
            Check_on_Daily();
            Check_Import();

            if (daily)
            {
                Pstill_checker();
                directory_checker();                                // .\temp directory ?
                Check_Office_registry();                            // .\Office Versie Check
                Check_translate_trace();                            // Tel traceregels per vertaalsleutel op

                // Clearing both update keys here lets UpdateNow record a fresh request and
                // reference later in the same run.
                FB.winivar("Product", "Version_Update", "");       // Not update request pending
                FB.winivar("Product", "Version_UpdateID", "");     // Not update request pending
                // An empty string means all files were found; any other text is appended to the
                // translated filesmissed message.
                string fileserr = FB.Check_all_Files();            // .\files ?
                ObneVio.Printerinstellingen.Controleer();
                ObneVio.HuisstijlOverzet.Standaard();
                ObneVio.EvrizaCloudLicense.VersieStandOphalen();
                FB.winivar("LicProc", "Message", "");               // Delete license Message to enable it to be visible

                if (!AppDir.EndsWith("Release"))
                    if (fileserr != "")
                    {
                        MessageBox.Show(filesmissed + " " + fileserr, "PelroRen_all Files");
                        fileerrors = 1;
                    }

            }

            // Runs on every start and its returned date is ignored here; what counts is the update
            // of AppState.firstused and the Statistiek ini entries.
            getfirstdemodate();                             // get date saved in Evriza.ini and check for demo frozen date
            ObneVio.Uitrolbeleid.Toepassen("check");
            ObneVio.EvrizaCloudLicense.AanvraagNakijken(false);
            if (daily) Check_license();
            // The letterhead sync runs for any of the three flags, while the daily round later
            // starts the same source with true instead of false.
            if (dropfiles || daily || refresh) sync_dropbox_files();
            if (check_for_upd || daily) Check_Version_files();     // Check on current version
            if (daily) FB_Vervalmelding();
            if (daily) FB_DagelijkseRonde();
            // Stamps today as Checkdated, so a second run on the same day skips the daily block
            // unless DAILY is passed.
            Write_ini_back();                                   // write back ini file
        }
        /// <summary>
        /// Each call has its own try block, so one failing cloud step does not stop the ones after
        /// it.
        /// </summary>
        static void FB_DagelijkseRonde()
        {
            // periodieke EvrizaCloud-controles; bij elke fout: stilletjes doorgaan
            try { ObneVio.EvrizaCloudLicense.ProbeerOvernameVanCrypto(); } catch (Exception) { }
            try { ObneVio.EvrizaDemo.ControleerIngetrokken(); } catch (Exception) { }
            try { ObneVio.VerkoopRoute.Vernieuw(); } catch (Exception) { }
            try { ObneVio.AanbodOphalen.Vernieuw(); } catch (Exception) { }
            try { ObneVio.BriefpapierBron.StartRonde(true); } catch (Exception) { }
        }
        /// <summary>
        /// The two notices are guarded separately, so a failure in the expiry notice still lets the
        /// usage notice run.
        /// </summary>
        static void FB_Vervalmelding()
        {
            // vervaldatum- en gebruiksmelding; bij elke fout: stilletjes doorgaan
            try { ObneVio.Vervalmelding.Meld(); } catch (Exception) { }
            try { ObneVio.Gebruikmelding.Meld(); } catch (Exception) { }
        }

        /// <summary>
        /// Each element is cast to string and compared case-insensitively; later switches can undo
        /// earlier ones. For example, "DAILY CHECKUPDATES" ends with daily false, refresh and
        /// dropfiles true, while "CHECKUPDATES DAILY" ends with daily true. CLOUDRESET clears every
        /// flag except check_for_upd.
        /// </summary>
        static void get_parms(Array args)
        {
            // With no arguments the flags keep their false state, and only Check_on_Daily can
            // still turn the daily round on.
            if (args.Length < 1)
            {
                daily = false;
                refresh = false;    // Get the update requests
                dropfiles = false;
            }

            foreach (string arg in args)
            {
                if (arg.ToUpper() == "DAILY")
                {
                    daily = true;
                    refresh = true;    // Get the update requests
                    dropfiles = true;   // Get creation requests
                }
                if (arg.ToUpper() == "REFRESH")
                {
                    refresh = true;    // Get the update requests
                    dropfiles = true;   // Get creation requests
                }

                if (arg.ToUpper() == "DROPFILES")
                {
                    dropfiles = true;   // Get creation requests
                }

                if (arg.ToUpper() == "CHECKUPDATES")
                {
                    check_for_upd = true;
                    daily = false;
                    dropfiles = true;
                }

                if (arg.ToUpper() == "CLOUDRESET")
                {
                    cloudreset = true;
                    daily = false;
                    refresh = false;
                    dropfiles = false;
                }

            }
        }


        /// <summary>
        /// Loads translations for the country code from the ini (default "001"); this must run
        /// after Get_ini_vars.
        /// </summary>
        static void Get_Translations()
        {
            int rCode = FB.trinit(AppState.CountryCode);
            FB.debug = true;

            AppState.toold = FB.trkw("toold");
            AppState.conreq = FB.trkw("conreq");

            // These strings are used later: filesmissed in the missing-files message, httpevriza
            // as the base URL of the version query, and none as the PDFConverter value when Word
            // is absent.
            filesmissed = FB.trkw("filesmissed");
            httpevriza = FB.trkw("httpevriza");
            nooffice_installed = FB.trkw("nooffice_installed");
            none = FB.trkw("none");
            updhelp = FB.trkw("updhelp");
            updhelpurl = FB.trkw("updhelpurl");

        }

        /// <summary>
        /// Compacts the trace file of "key;count" lines into one line per key, with the counts
        /// summed and the keys sorted. For example, "a;2", "b;1", "a;3" becomes "a;5", "b;1". A
        /// hidden sorted ListBox serves as the unique key list, so its IndexOf positions match the
        /// order in which the lines are written back.
        /// </summary>
        static void Check_translate_trace()
        {
            string fn = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza", "Translate_trace.txt");

            ListBox lstSource = new ListBox();
            lstSource.Sorted = true;

            if (System.IO.File.Exists(fn))
            {

                // Read as UTF-8 to match how the file was written; each line is split on ';' with
                // the key in field 0 and the count in field 1.
                string[] utf8Lines = System.IO.File.ReadAllLines(fn, Encoding.UTF8);   // deze file is oorspronkelijk utf-8
                foreach (string v in utf8Lines)
                {
                    string[] vv = v.Split(';');
                    int fnd = lstSource.Items.IndexOf(vv[0]);
                    if (fnd == -1) lstSource.Items.Add(vv[0]);
                }

                int cnt = lstSource.Items.Count;
                // Sized a few slots past the key count; only the first cnt slots are filled and
                // written.
                int[] done = new int[cnt + 5];
                for (int ix = 0; ix < cnt + 4; ix++) done[ix] = 0;

                foreach (string v in utf8Lines)
                {
                    string[] vv = v.Split(';');
                    int fnd = lstSource.Items.IndexOf(vv[0]);
                    int num;
                    // A count that is not a number adds 0, because TryParse sets num to 0 when it
                    // fails.
                    int.TryParse(vv[1], out num);
                    done[fnd] = done[fnd] + num;
                }

                // Deleting first makes AppendText start a new file, so the compacted list replaces
                // the old lines instead of being added after them.
                if (System.IO.File.Exists(fn)) System.IO.File.Delete(fn);
                using (StreamWriter swoutput = System.IO.File.AppendText(fn))
                {
                    int ix = 0;
                    foreach (string v in lstSource.Items)
                    {
                        swoutput.WriteLine(v + ";" + done[ix].ToString());
                        ix++;
                    }

                }

            }
        }

        /// <summary>
        /// Any difference from today, earlier or later, counts as a new day: old temp files are
        /// cleared and the daily round is enabled.
        /// </summary>
        private static void Check_on_Daily()
        {
            if (AppState.checkdated.Date != DateTime.Today.Date)
            {
                check_old_files();             // Remove pdf and jpg
                daily = true;                  // once a day Get the update and creation requests
            }
        }

        /// <summary>
        /// Deletes .pdf and .jpg files (in any letter case) in every subfolder of
        /// LocalAppData\Evriza\Temp whose creation date is not today, and returns how many were
        /// deleted as a string. Any exception, such as a missing Temp folder, makes the result "0"
        /// even if some files were already removed.
        /// </summary>
        public static string check_old_files() // remove outstanding files left in temp
        {
            int numosfiles = 0;
            try
            {
                DateTime userdt = DateTime.Today.Date;
                string fn = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Evriza", "Temp");
                string[] files = System.IO.Directory.GetFiles(fn, "*.*", SearchOption.AllDirectories);
                foreach (string fx in files)
                {
                    FileInfo fi = new FileInfo(fx);
                    string ext = fi.Extension.ToUpper();
                    if (ext == ".PDF" | ext == ".JPG")
                    {
                        if (fi.CreationTime.Date != userdt.Date)
                        {
                            delfile(fx);
                            numosfiles++;
                        }
                    }
                }
            }
            catch
            {
                numosfiles = 0;
            }
            return numosfiles.ToString();
        }

        /// <summary>
        /// Errors are swallowed, so a locked file stays in place and is tried again on a later day.
        /// </summary>
        public static void delfile(string fn)
        {
            try
            {
                System.IO.File.Delete(fn);
            }
            catch
            { }
        }

        /// <summary>
        /// Asks the Evriza server for version data and stores it in the ini. Both "&lt;br&gt;" and
        /// "=" in the reply become ';' before the split, so "a=b&lt;br&gt;c=d" gives a, b, c, d:
        /// field 3 is stored as Next, field 0 is the key for field 1, and field 1 becomes
        /// verbetdate. A reply with fewer than four fields throws and lands in the catch.
        /// </summary>
        private static string Check_Version_files()
        {

            FB.IniFile();
            string verfl = FB.linivar("Version", "Next", "");

            string verbetuser = "";

            // Thirty days before now, used only as the default text when reading Version/Message.
            DateTime d = DateTime.Now;    // calc the date - 30
            d = d.AddDays(-30);
            if (!AppState.online) return "";    // return empty when offline

            // Both dates start at the release date, so if the reply was never parsed the later
            // comparison gives 0 and the catch returns quietly.
            string proddate = FB.get_release_date("yyyyMMdd");
            string verbetdate = FB.get_release_date("yyyyMMdd");

            try
            {
                verbetuser = FB.linivar("Version", "Message", d.ToString("dd-MM-yyyy"));
                AppState.LastError1 = "Get APP newst version info";

                string sa = httpevriza + "/versions/currentversion_7.php";
                string ver = FB.Get_response_from_url(sa);

                string s = ver.Replace("<br>", ";");
                s = s.Replace("=", ";");
                string[] sl = s.Split(';');
                FB.winivar("Version", "Next", sl[3]);      // write .ini entry

                FB.winivar("Version", sl[0], sl[1]);              // write .ini entry
                verbetdate = sl[1];
                s = FB.Evriza_versie.Value.ToString();     // current version in assembly info
                FB.winivar("Version", "Current", s);              // write .ini entry
                return "";
            }
            catch (Exception err)
            {
                // Both strings are yyyyMMdd, so an ordinal string comparison orders them by date;
                // a result below 1 means the server date is not newer than this build.
                int vp = String.Compare(verbetdate, proddate);

                if (vp < 1) return "";      // current or never version

                // The error message and the update request appear only when the last online date
                // is more than seven days ago.
                if (AppState.lodated < DateTime.Now.AddDays(-7))
                {
                    AppState.LastError1 = AppState.LastError1 + Environment.NewLine + err.Message.ToString();
                    MessageBox.Show(AppState.conreq
                                    + Environment.NewLine + AppState.LastError1,
                                    "PelroRen 1");

                    UpdateNow("C5");
                }

                return "";
            }
        }

        /// <summary>
        /// Marks an update as pending by writing today to Version_Update; Version_UpdateID is
        /// written only while it is empty, so the first caller's reference is kept. Without a from
        /// value it becomes "99 " followed by the name of the calling method, taken from stack
        /// frame 1, and it is stored in upper case.
        /// </summary>
        public static string UpdateNow(string from)
        {
            StackTrace st = new StackTrace();
            string prg = st.GetFrame(1).GetMethod().Name;
            if (from == null || from == "") from = "99 " + prg;

            FB.IniFile();
            FB.winivar("Product", "Version_Update", DateTime.Now.ToString("yyyy-MM-dd"));     //  Update now
            string u = FB.linivar("Product", "Version_UpdateID", "");
            if (u == "") FB.winivar("Product", "Version_UpdateID", from.ToUpper());     //  Update now with ref number

            return "";
        }

        /// <summary>
        /// Returns the display name from secur32 (format 3, NameDisplay); it falls back to the
        /// login name on non-NT platforms. If the call throws, the error is shown and the login
        /// name is returned instead.
        /// </summary>
        public static string getDisplayName()
        {
            // secur32 is there only on Windows
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return System.Environment.UserName;
            try
            {
                StringBuilder userName = new StringBuilder(255);
                // The buffer capacity, 255, is passed as the size, and the API updates it to the
                // length it wrote.
                int userNameSize = userName.Capacity;
                GetUserNameEx(
                       3, //EXTENDED_NAME_FORMAT.NameDisplay, 
                       userName, ref userNameSize);
                return userName.ToString();
            }
            catch (Exception er)
            {
                string v = er.Message.ToString();
                MessageBox.Show(v, "PelroRen");
                v = System.Environment.UserName;
                return v;
            }
        }

        /// <summary>
        /// Word counts as installed when its App Paths key exists under HKLM in the 64-bit view or,
        /// failing that, the 32-bit view.
        /// </summary>
        private static bool IsOfficeInstalled()
        {
            // 64-bits registry-weergave eerst, dan 32-bits
            return WinwordGeregistreerd(Microsoft.Win32.RegistryView.Registry64)
                   || WinwordGeregistreerd(Microsoft.Win32.RegistryView.Registry32);
        }

        /// <summary>
        /// Each view is opened with OpenBaseKey, and both keys are disposed by the using blocks; a
        /// missing subkey or any registry exception gives false.
        /// </summary>
        private static bool WinwordGeregistreerd(Microsoft.Win32.RegistryView weergave)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey basissleutel =
                       Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                                               weergave))
                using (Microsoft.Win32.RegistryKey sleutel =
                       basissleutel.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\Winword.exe"))
                {
                    return sleutel != null;   // 'okay office installed'
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When Word is missing, PDFConverter is set to the translated "none". It then looks under
        /// HKCU for Office keys 7.0 and 9.0 through 12.0, and if any is found it makes sure
        /// LegacyDefaultPrinterMode is the DWORD 1. LastError1 is updated before each step so it
        /// names the last step reached.
        /// </summary>
        private static void Check_Office_registry()		// Check Olde Office versions
        {
            bool fl = IsOfficeInstalled();

            if (!fl)
            {
                FB.IniFile();       // no office:  use current printer in machine
                FB.winivar("Opties", "PDFConverter", none);
            }

            bool oldof = false;

            AppState.LastError1 = "Is Office installed";
            RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Office", false);
            if (k != null)
            {
                foreach (string kname in k.GetSubKeyNames())
                {
                    if (kname == "7.0") oldof = true;
                    if (kname == "9.0") oldof = true;
                    if (kname == "10.0") oldof = true;
                    if (kname == "11.0") oldof = true;
                    if (kname == "12.0") oldof = true;
                }
                AppState.LastError1 = "Test  Office version";
            }		// if not sub key can occur

            if (oldof)
            {
                AppState.LastError1 = "Old version of office found get LegacyDefaultPrinterMode";
                RegistryKey kw = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Windows", false);
                if (kw != null)
                {
                    AppState.LastError1 = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Windows for LegacyDefaultPrinterMode found";
                    // A missing value defaults to "1", so it is treated as already correct and
                    // nothing is written.
                    string lpm = kw.GetValue("LegacyDefaultPrinterMode", "1").ToString();
                    if (lpm != null)
                    {
                        AppState.LastError1 = "LegacyDefaultPrinterMode of " + lpm + " found.";
                        if (lpm != "1")
                        {
                            try
                            {
                                // The key is opened a second time, now with write access, because
                                // the first handle was opened read-only.
                                kw = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Windows", true);
                            }
                            catch
                            {
                                AppState.LastError1 = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Windows for LegacyDefaultPrinterMode write not allowed";
                            }
                            string kn = kw.ToString();
                            // ToString of a RegistryKey gives its full path, and this check writes
                            // only when that path is the HKCU Windows key.
                            if (kn == "HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Windows")
                            {
                                AppState.LastError1 = "LegacyDefaultPrinterMode must be set to 1";
                                kw.SetValue("LegacyDefaultPrinterMode", 1, RegistryValueKind.DWord);
                                AppState.LastError1 = "LegacyDefaultPrinterMode after set to 1";
                                // Reads the value back after writing it and shows a message if it
                                // is still not "1".
                                lpm = kw.GetValue("LegacyDefaultPrinterMode").ToString();
                                if (lpm != "1") MessageBox.Show("Set to 1 of LegacyDefaultPrinterMode failed", "PelroRen");
                            }
                        }
                    }
                    kw.Close();
                }
            }

        }

        /// <summary>
        /// Fills AppState from the ini: license end date, last online date, e-mail, first-use data,
        /// country, last check date and update setting, plus the login and display names. LOdate
        /// and Checkdated must be in dd-MM-yyyy form; ParseExact throws on any other form, and
        /// nothing here catches that.
        /// </summary>
        private static void Get_ini_vars()
        {
            FB.IniFile();
            AppState.valid_until = FB.Linivar_hash("LicProc", "license_valid_until", "01-12-2001", "Licensevaliduntil");

            string section = "Run";
            string keyname = "LOdate";
            DateTime dt = DateTime.Now;
            AppState.lodate = FB.linivar(section, keyname, dt.ToString("dd-MM-yyyy"));    // get last online date
            // A "neverused" marker is replaced with two days ago, so the parse below always gets a
            // real date.
            if (AppState.lodate == "neverused")
            {
                dt = DateTime.Now;
                dt = dt.AddDays(-2);
                AppState.lodate = dt.ToString("dd-MM-yyyy");
            }

            AppState.lodated = DateTime.ParseExact(AppState.lodate, "dd-MM-yyyy", null);

            AppState.email = FB.linivar("Product", "EmailAdr", "").ToLower();     // default on PelroRen

            AppState.firstused = FB.linivar("Statistiek", "FDU", "0");
            AppState.CountryCode = FB.linivar("Opties", "Country", "001");

            // The old default date makes a fresh ini differ from today, so the first run always
            // does the daily round.
            AppState.checkdate = FB.linivar("Run", "Checkdated", "01-01-2013");
            AppState.checkdated = DateTime.ParseExact(AppState.checkdate, "dd-MM-yyyy", null);

            AppState.FirstUseDays = FB.linivar("Statistiek", "FDU", "0");
            // When FDU is still "0", the first-use date is worked out and its day count is saved
            // straight away.
            if (AppState.FirstUseDays == "0") { getfirstdemodate(); FB.winivar("Statistiek", "FDU", AppState.FirstUseDays); };
            // FDU holds a day count rather than a date; getfirstdemodate replaces any firstused
            // value shorter than 9 characters with today before parsing.
            AppState.firstused = FB.linivar("Statistiek", "FDU", "0");

            AppState.checkforupd = FB.linivar("Run", "CheckForUpdates", "1");
            FB.Program_version_date("Version_Check", get_asm_date());
            FB.Program_use_count("Version_Check");
            AppState.usernam = Environment.UserName;      // login name
            AppState.usernamlong = getDisplayName();   // on domain = full user name long

        }

        /// <summary>
        /// LOdate is first written back unchanged, then overwritten with today only when the online
        /// test passed at start-up.
        /// </summary>
        private static void Write_ini_back()
        {
            FB.IniFile();
            FB.winivar("Account", "UserName", AppState.usernam);
            FB.winivar("Account", "UserName_Long", AppState.usernamlong);
            FB.winivar("Run", "Checkdated", DateTime.Now.ToString("dd-MM-yyyy"));
            FB.winivar("Run", "LOdate", AppState.lodate);
            if (AppState.online) FB.winivar("Run", "LOdate", DateTime.Now.ToString("dd-MM-yyyy"));

        }

        /// <summary>
        /// Runs RalriRel.exe Import "&lt;path&gt;" hidden and waits for it, but only when
        /// Evriza_Settings.Dat has changed in size or UTC write time since the last run. The
        /// fingerprint is saved before the import starts, so a failed import is not retried until
        /// the file changes again.
        /// </summary>
        private static void Check_Import()
        {   // zoek .dat in Evriza soft dir
            string asm = System.IO.Path.Combine(AppDir, "Evriza_Settings.Dat");
            if (!File.Exists(asm)) return;
            // determine changes based on file size and modify date
            FileInfo fif = new FileInfo(asm);
            // A 2048-byte file gives "2048|" followed by its 14-digit UTC write time.
            string chkstr = fif.Length.ToString() + "|" + fif.LastWriteTimeUtc.ToString("yyyyMMddHHmmss");
            if (FB.linivar("Run", "ImportDat", "") == chkstr) return;
            FB.winivar("Run", "ImportDat", chkstr);
            // Run import
            ProcessStartInfo StartInfo = new ProcessStartInfo();
            StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            StartInfo.FileName = System.IO.Path.Combine(AppDir, "RalriRel.exe");
            StartInfo.UseShellExecute = false;
            StartInfo.CreateNoWindow = true;
            StartInfo.Arguments = "Import \"" + asm + "\"";
            Process proc = Process.Start(StartInfo);
            proc.WaitForExit();

        }

        /// <summary>
        /// A non-daily sync; any error is swallowed so that Main carries on to the version check
        /// and the ini write-back.
        /// </summary>
        private static void sync_dropbox_files()
        {
            try
            {
                ObneVio.BriefpapierBron.StartRonde(false);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Works out the earliest known first-use date. Candidate dates are collected as
        /// "yyyy-MM-dd label" strings in a sorted ListBox, and because the ISO prefix sorts in date
        /// order, item 0 is the earliest. The candidates are the printer registry VersionDate,
        /// firstused, today, the creation time of the Evriza folder, and, for each marker folder,
        /// its creation time and the day count in its name. Any exception writes a debug entry and
        /// returns the fixed fallback date.
        /// </summary>
        private static DateTime getfirstdemodate()
        {

            string td = DateTime.Today.ToString("dd-MM-yyyy");
            if (AppState.firstused == null) AppState.firstused = td;
            if (AppState.firstused.Length < 9) AppState.firstused = td;
            string ifrstus = AppState.firstused;

            FB.IniFile();

            string fn;                                    // hulpvariabele
            // Fallback result, returned only from the catch.
            DateTime dd = DateTime.ParseExact("01-01-2013", "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

            try
            {
                string dllname = FB.IniFile();
                string s = dllname.Substring(dllname.LastIndexOf("\\")).ToLower();
                string strFormat = "yyyy-MM-dd HH:mm:ss";
                string UsedDate = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                string prodtime = FB.get_release_date(strFormat);

                // assemble datum recors creation dates
                ListBox lstSource = new ListBox();
                lstSource.Sorted = true;  // sorted

                RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Evriza PDF Creator (Printer)");
                if (k == null)
                {
                    k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Evriza PDF Creator (Printer)");
                }
                if (k != null)
                {
                    var ix = k.GetValue("VersionDate");
                    if (ix != null)
                    {
                        UsedDate = ix.ToString();     // startdate reg entry
                        lstSource.Items.Add(UsedDate + " Date Registry used");
                    }
                }

                lstSource.Sorted = true;
                // Needs firstused in dd-MM-yyyy form; values shorter than 9 characters were
                // already replaced with today above.
                DateTime d = DateTime.ParseExact(AppState.firstused, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                lstSource.Items.Add(d.ToString("yyyy-MM-dd") + " Date First used");

                lstSource.Items.Add(d.ToString("yyyy-MM-dd") + " Date Compiled +  softlifetime");

                lstSource.Items.Add(DateTime.Today.ToString("yyyy-MM-dd") + " Vandaag");

                fn = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");
                d = System.IO.File.GetCreationTime(fn);
                lstSource.Items.Add(d.ToString("yyyy-MM-dd") + " Create date ini directory");


                fn = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Wildcard mask for the marker folders in LocalAppData: a fixed prefix followed by
                // "*.*".
                string path = "{FEDC2121-3A0F-483B-9283-55A2" + "*.*";

                string[] filespysti = System.IO.Directory.GetDirectories(fn, path);
                int spyi = 0;

                foreach (string f in filespysti)
                {
                    d = System.IO.File.GetCreationTime(f);
                    spyi++;
                    lstSource.Items.Add(d.ToString("yyyy-MM-dd") + " Create date hidden directory : " + f);

                    // The folder path is fn, then a backslash, then a prefix of path.Length - 3
                    // characters, so the five digits start at fn.Length + 1 + path.Length - 3,
                    // which equals path.Length + fn.Length - 2.
                    string cutstr = f.Substring(path.Length + fn.Length - 2, 5);    // b7e}
                    // The day count is added to the same base that FromOADate(0) uses when the
                    // marker is created.
                    d = Convert.ToDateTime("30-12-1899").AddDays(Convert.ToInt32(cutstr));
                    lstSource.Items.Add(d.ToString("yyyy-MM-dd") + " Create date hidden directory in name : " + f);
                }

                // the earliest date of creation directory or evriza directory

                string d0 = lstSource.Items[0].ToString().Substring(0, 10);    // earliest date
                DateTime d75 = DateTime.ParseExact(d0, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                DateTime rfd = DateTime.FromOADate(0);          // reference date
                // Whole days since the OLE base; "f5" then Substring(0, 5) keeps the first five
                // characters, so 44000 gives "44000".
                double numofd75 = (d75 - rfd).TotalDays;

                // if no file exists create the file with date code in name
                if (spyi == 0 & d75.AddDays(Convert.ToInt32("5")) < DateTime.Now)
                    create_hidden_file(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), path)
                                        , numofd75.ToString("f5").Substring(0, 5));

                // if file exists, ensure hidden attribute
                if (spyi > 0)
                {
                    // The folders are listed again and only the first match is made hidden.
                    filespysti = System.IO.Directory.GetDirectories(fn, path);
                    fn = filespysti[0];
                    FileAttributes fa = System.IO.File.GetAttributes(fn);

                    if ((fa & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        System.IO.File.SetAttributes(fn, System.IO.File.GetAttributes(fn) | FileAttributes.Hidden);
                    }


                }

                d0 = lstSource.Items[0].ToString().Substring(0, 10);              // earliest date

                d75 = DateTime.ParseExact(d0, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

                AppState.firstused = d75.ToString("dd-MM-yyyy");

                // if the ini first used date and determned date differ, write in ini
                if (AppState.firstused != ifrstus)
                {
                    DateTime d777 = d75;  // clone to numeral
                    rfd = DateTime.FromOADate(0);  // reference date
                    double numofdays777 = (d777 - rfd).TotalDays;
                    AppState.FirstUseDays = numofdays777.ToString();
                    FB.winivar("Statistiek", "Eerste gebruik", d75.ToString("dd-MM-yyyy"));
                    FB.winivar("Statistiek", "FDU", numofdays777.ToString());
                    AppState.firstused = d75.ToString("dd-MM-yyyy");
                }

                return d75;
             }
            catch
            {
                FB.IniFile();
                FB.winivar("DebugInfo", "PelroRen", "Crashed at First_Demo_date");
                return dd;
            }
        }

        /// <summary>
        /// Drops the trailing "*.*" from the mask and appends the digits and the fixed suffix,
        /// giving the same layout that the parser in getfirstdemodate reads.
        /// </summary>
        private static void create_hidden_file(string mask, string dirinf)
        {
            string dn = mask.Substring(0, mask.Length - 3) + dirinf + "B7E}";
            System.IO.Directory.CreateDirectory(dn);
        }

        /// <summary>
        /// Skipped when a debugger is attached. The count includes this process, so more than one
        /// match with the same name in the same session means another copy is running.
        /// </summary>
        static void Check_Active()
        {
            if (!Debugger.IsAttached)
            {
                Process MyProcess = Process.GetCurrentProcess();
                Process[] localByName = null;

                localByName = Process.GetProcessesByName(MyProcess.ProcessName);
                var otherInstances = localByName.Count(prc => prc.SessionId == MyProcess.SessionId);

                if (otherInstances > 1)
                {
                    Environment.Exit(111);
                }
            }
        }

        /// <summary>
        /// When the cloud license is active and the stored end date parses and lies before today,
        /// it calls Processing_Allowed("FULL"). It then refreshes the license data and saves the
        /// license e-mail; any exception skips the rest of that work, but Checkdated is still
        /// written.
        /// </summary>
        static void Check_license()
        {
            try
            {
                DateTime vu;
                if (ObneVio.EvrizaCloudLicense.IsActive()
                    && DateTime.TryParseExact(AppState.valid_until, "dd-MM-yyyy",
                                              null, System.Globalization.DateTimeStyles.None, out vu)
                    && vu < DateTime.Now.Date)
                {
                    FB.Processing_Allowed("FULL");	// license date limitation breached
                }

                FB.Get_license_info();		        // Ophalen/Check license info Order/Ordnr
                AppState.email = FB.license_email;
                // The current value is passed as the default, so the stored end date is kept if
                // the ini has no entry.
                AppState.valid_until = FB.Linivar_hash("LicProc", "license_valid_until", AppState.valid_until, "Licensevaliduntil");

                FB.winivar("Product", "EmailAdr", AppState.email);     // last lic email adr for office added profile start
            }
            catch (Exception)
            { }

            FB.winivar("Run", "Checkdated", DateTime.Now.ToString("dd-MM-yyyy"));
        }

        /// <summary>
        /// Rebuilds the build time from the assembly version, where Build is days after the base
        /// date in the code and Revision is seconds divided by two. For example, Build 7000 and
        /// Revision 21600 give 7000 days after the base, at 12:00:00.
        /// </summary>
        private static string get_asm_date()
        {
            string strFormat = "yyyy-MM-dd HH:mm:ss";

            Version vers = Assembly.GetExecutingAssembly().GetName().Version;
            DateTime d1;
            string prodtime;
            DateTime dtd = new DateTime(2000, 1, 1);
            dtd = dtd.AddDays(vers.Build);
            d1 = dtd.AddSeconds(vers.Revision * 2);
            prodtime = d1.ToString(strFormat);

            return prodtime;
        }

        /// <summary>
        /// Translated texts filled by Get_Translations; they stay null if it has not run yet.
        /// </summary>
        private static string filesmissed;
        private static string httpevriza;
        private static string nooffice_installed;
        private static string none;
        private static string updhelp;
        private static string updhelpurl;

        /// <summary>
        /// notfo "1" means the PDF printer setup must be re-run. It is set when the pstill
        /// AtOptions path is missing or points to no file, when reading the printer registry key
        /// throws, or when the PostInstall ini value is "0" or absent.
        /// </summary>
        private static string Pstill_checker()
        {
            string notfo = "0";
            string pstillver = "0";


            FB.IniFile();
            try
            {
                // OpenSubKey returns null for a missing key, so GetValue then throws and the catch
                // marks the setup as missing.
                string pst = (string)Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\pstill", false).GetValue("AtOptions");
                if (System.IO.File.Exists(pst)) notfo = "0"; else notfo = "1";
            }
            catch { notfo = "1"; }

            try
            {
                AppState.LastError1 = "Get Evriza PDF Creator (Printer) registry ";
                pstillver = (string)Microsoft.Win32.Registry.CurrentUser.OpenSubKey
                            ("SOFTWARE\\\\Evriza PDF Creator (Printer)", false).GetValue("VersionDate");

            }
            catch { notfo = "1"; }

            pstillver = FB.linivar("Run", "PostInstall", "0");        // force re-install
            if (pstillver == "0") notfo = "1";              //  if not found reinstall
            if (notfo == "1")
            {
                // The "SYNC" argument goes with the comment's note that the call waits for the
                // process to finish.
                FB.Run_PostInstall("SYNC");                 // wait till process is done
                AppState.LastError1 = "Evriza PDF Creator (Printer) not found";              // last error message
            }

            return "";
        }

        /// <summary>
        /// Makes sure LocalAppData\Evriza, its Temp folder and an empty Temp\serverfiles.txt exist;
        /// Dispose closes the new file at once so it is not left open.
        /// </summary>
        private static void directory_checker()
        {
            string evriza = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");
            if (!Directory.Exists(evriza))
                Directory.CreateDirectory(evriza);
            if (!Directory.Exists(System.IO.Path.Combine(evriza, "Temp")))
                Directory.CreateDirectory(System.IO.Path.Combine(evriza, "Temp"));
            string fn = System.IO.Path.Combine(evriza, "Temp", "serverfiles.txt");
            if (!File.Exists(fn))
            {
                File.Create(fn).Dispose();
            }
        }
    }


    /// <summary>
    /// Static properties shared by the methods of this program for one process run. Each is a plain
    /// get/set with no checks. Some values come in pairs, such as lodate with lodated and checkdate
    /// with checkdated, and Get_ini_vars sets both halves of each pair together.
    /// </summary>
    public class AppState
    {
        private static string _valid_until;
        /// <summary>
        /// License end date as a dd-MM-yyyy string, read through the hashed ini call and checked in
        /// Check_license.
        /// </summary>
        public static string valid_until
        {
            get { return _valid_until; }
            set { _valid_until = value; }
        }

        private static string _firstused;
        /// <summary>
        /// First-use date in dd-MM-yyyy form once getfirstdemodate has run; before that it may hold
        /// the FDU day count.
        /// </summary>
        public static string firstused
        {
            get { return _firstused; }
            set { _firstused = value; }
        }

        private static string _firstUseDays;
        /// <summary>
        /// First-use date as a day count since the OLE base, stored in the Statistiek FDU entry.
        /// </summary>
        public static string FirstUseDays
        {
            get { return _firstUseDays; }
            set { _firstUseDays = value; }
        }

        private static string _LastError1;
        /// <summary>
        /// Text of the last step reached, overwritten step by step and used in the version error
        /// message.
        /// </summary>
        public static string LastError1
        {
            get { return _LastError1; }
            set { _LastError1 = value; }
        }

        private static string _email;
        public static string email
        {
            get { return _email; }
            set { _email = value; }
        }

        private static string _countryCode;	// country of use
        public static string CountryCode
        {
            get { return _countryCode; }
            set { _countryCode = value; }
        }

        private static Boolean _online;              // indicator if online or not (yes/ no)
        public static Boolean online
        {
            get { return _online; }
            set { _online = value; }
        }

        private static string _lodate;	        // last online date
        /// <summary>
        /// Written back to Run/LOdate unless the online test succeeded.
        /// </summary>
        public static string lodate
        {
            get { return _lodate; }
            set { _lodate = value; }
        }

        private static DateTime _lodated;	    // last online date value dt
        /// <summary>
        /// Parsed copy of lodate; Check_Version_files compares it with seven days ago.
        /// </summary>
        public static DateTime lodated
        {
            get { return _lodated; }
            set { _lodated = value; }
        }

        private static string _prodvers;	    // date of production compiled
        public static string prodvers
        {
            get { return _prodvers; }
            set { _prodvers = value; }
        }

        private static string _checkdate;	    // date of last check
        public static string checkdate
        {
            get { return _checkdate; }
            set { _checkdate = value; }
        }

        private static DateTime _checkdated;	    // date of last check value dt
        /// <summary>
        /// Parsed copy of checkdate; Check_on_Daily compares it with today.
        /// </summary>
        public static DateTime checkdated
        {
            get { return _checkdated; }
            set { _checkdated = value; }
        }

        private static string _checkforupd;
        public static string checkforupd
        {
            get { return _checkforupd; }
            set { _checkforupd = value; }
        }

        private static Boolean _oldsoft;	    // olde verseion found
        public static Boolean oldsoft
        {
            get { return _oldsoft; }
            set { _oldsoft = value; }
        }

        private static string _usernam;
        public static string usernam
        {
            get { return _usernam; }
            set { _usernam = value; }
        }

        private static string _usernamlong;
        public static string usernamlong
        {
            get { return _usernamlong; }
            set { _usernamlong = value; }
        }


        private static string _toold;
        /// <summary>
        /// Translated text loaded by Get_Translations.
        /// </summary>
        public static string toold
        {
            get { return _toold; }
            set { _toold = value; }
        }

        private static string _conreq;
        /// <summary>
        /// Translated text shown at the start of the version-check error message.
        /// </summary>
        public static string conreq
        {
            get { return _conreq; }
            set { _conreq = value; }
        }


    }



}
