using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObneVio
{
    /// <summary>
    /// De gedeelde hulpfuncties van de suite: de "ini" (de registertak onder HKCU), de vertaalde teksten,
    /// de licentiestand voor de programma's, tellers en versies, en het starten van de andere programma's.
    /// </summary>
    public static class FB
    {
        /// <summary>De registertak waaronder de hele suite haar instellingen bewaart.</summary>
        private const string INI = @"Software\Evriza PDF Creator (Settings)\Evriza";

        /// <summary>De gelezen instellingen die de bibliotheek zelf nodig heeft.</summary>
        public static class ds
        {
            public static string usernamlong = "";
            public static string time_stop_processing = "";
        }

        /// <summary>Meldingen als ballon in plaats van als venster.</summary>
        public static bool notify_as_toast;
        /// <summary>Elke opgevraagde vertaalsleutel in Translate_trace.txt bijhouden.</summary>
        public static bool debug;

        /// <summary>De sleutel voor PDFLibrary.UnlockKey; TalbeNia (015) neemt elke sleutel aan.</summary>
        public static readonly string debenukey = "TalbeNia";

        /// <summary>De programmabestanden van de suite in de installatiemap (hoogstens 50).</summary>
        public static readonly string[] fnames =
        {
            "ObneVio.dll", "TalbeNia.dll", "Evriza_Language.dll", "SyreVik.dll", "DragNdrop.dll", "ReferencesMail.dll",
            "RenveVex.dll", "NortaVio.exe", "RalriRel.exe", "PelriBex.exe", "TorsaTor.exe", "Evriza_PostInstall.exe",
            "TalbeNiaixer.exe", "EvrizaSignatureTool.exe", "Evriza_SendReady.exe", "BradeTo.exe", "TeltaNor.exe",
            "Evriza-PsDoorgeef.exe", "BeldeTix.exe", "PelroRen.exe", "RensaRio.exe", "Evriza.exe", "evriza_pstill.exe"
        };

        /// <summary>De versie van de suite.</summary>
        public static readonly Lazy<Version> Evriza_versie = new Lazy<Version>(() => typeof(FB).Assembly.GetName().Version);

        /// <summary>De lokale map van de suite: %LocalAppData%\Evriza.</summary>
        public static string localdir { get { return Opslagplek.Lokaal; } }

        private static string Programmamap { get { return Path.GetDirectoryName(typeof(FB).Assembly.Location); } }

        #region ini

        /// <summary>Het registerpad (onder HKCU) van de ini, met een subtak als die gegeven is; maakt de tak aan.</summary>
        public static string IniFile(string sub = null)
        {
            try { Registry.CurrentUser.CreateSubKey(INI)?.Dispose(); } catch (Exception) { }
            return string.IsNullOrEmpty(sub) ? INI : INI + "\\" + sub.Trim('\\');
        }

        private static string Tak(string sectie)
        {
            return INI + "\\" + (sectie ?? "").Trim('\\');
        }

        public static string linivar(string sectie, string naam, string standaard)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Tak(sectie)))
                {
                    object w = k?.GetValue(naam);
                    return w == null ? standaard : Convert.ToString(w, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { return standaard; }
        }

        public static void winivar(string sectie, string naam, string waarde)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Tak(sectie)))
                k.SetValue(naam, waarde ?? "");
        }

        // Een waarde met zijn controlegetal in LicProcHash: met de hand aangepast telt als niet gezet.
        private static string Controlegetal(string sectie, string naam, string waarde)
        {
            return MD5Hash("Evriza|" + sectie + "|" + naam + "|" + waarde);
        }

        public static string Linivar_hash(string sectie, string naam, string standaard, string hashnaam)
        {
            string waarde = linivar(sectie, naam, null);
            if (waarde == null || linivar("LicProcHash", hashnaam, "") != Controlegetal(sectie, naam, waarde))
                return standaard;
            return waarde;
        }

        public static void Winivar_hash(string sectie, string naam, string waarde, string hashnaam)
        {
            winivar(sectie, naam, waarde);
            winivar("LicProcHash", hashnaam, Controlegetal(sectie, naam, waarde ?? ""));
        }

        public static void Del_Registry_key(string sectie)
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(Tak(sectie), false); } catch (Exception) { }
        }

        public static void Read_ini_vars()
        {
            ds.usernamlong = linivar("Account", "UserName_Long", "");
            ds.time_stop_processing = Linivar_hash("LicProc", "Stop_time", "", "Stoptime");
        }

        public static void Save_stop_time()
        {
            Winivar_hash("LicProc", "Stop_time", ds.time_stop_processing ?? "", "Stoptime");
        }

        private static string[] Waardenamen(string sectie)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Tak(sectie)))
                    return k == null ? new string[0] : k.GetValueNames();
            }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>De waardenamen van een sleutel (onder HKCU) op het getal in hun waarde (setnummer, volgnummer): Mono geeft ze
        /// in de volgorde van zijn hashtabel, niet in die van het schrijven. Zonder getal blijft de volgorde van het register.</summary>
        public static string[] WaardenamenOpVolgorde(string sleutel)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(sleutel))
                    return k == null ? new string[0] : k.GetValueNames().OrderBy(n => int.TryParse(Convert.ToString(k.GetValue(n)), out int i) ? i : 0).ToArray();
            }
            catch (Exception) { return new string[0]; }
        }

        public static string[] Get_SetNames() { return WaardenamenOpVolgorde(Tak("Overlay_DB\\Setnames")); }
        public static string[] Get_Sign_Set_Names() { return Waardenamen("Sign_DB\\Set_Names"); }
        public static IEnumerable<string> Get_Sign_File_Names() { return Waardenamen("Sign_DB\\Sign_Files"); }
        public static IEnumerable<string> Get_Ovl_File_Names() { return Waardenamen("Overlay_DB\\Ovl_Files"); }
        /// <summary>De toegevoegde pagina's, elk "naam;functie;pad".</summary>
        public static IEnumerable<string> Get_Add_pages() { return Waardenamen("Overlay_DB\\Add_pages"); }

        // De velden van een "1;"-regel (vanaf het vierde) in Overlay_DB\Set_Opt\<set>.
        private static readonly string[] SetOpties = { "FrontBack", "FileSuffix", "OverwritePDF", "PDFPassword", "UseTemplate", "UsePassword" };

        /// <summary>
        /// De briefpapierdatabase als regels: 1;nr;set;opties... (Setnames en Set_Opt), 2;set;overlay (Set_Def),
        /// 3;set;overlay;opt1;opt2;paginas;bestand (Ovl_Def), 5;bestand (Ovl_Files), 6;naam;functie;pad (Add_pages)
        /// en 7;set;blad (Add_pages_connect).
        /// </summary>
        public static List<string> Get_OvlDB()
        {
            List<string> db = new List<string>();
            foreach (string set in Get_SetNames())
            {
                string opt = "Overlay_DB\\Set_Opt\\" + set;
                string[] v = SetOpties.Select(n => linivar(opt, n, "")).ToArray();
                v[1] = SetVeldIn(v[1]);
                v[3] = SetVeldIn(pswd_FromCrypt(v[3]));
                db.Add("1;" + linivar("Overlay_DB\\Setnames", set, "") + ";" + set + ";" + string.Join(";", v));
                foreach (string ovl in WaardenamenOpVolgorde(Tak("Overlay_DB\\Set_Def\\" + set)))
                    db.Add("2;" + set + ";" + ovl);
            }
            // de namen zoals de sets ze noemen (Mono geeft sleutelnamen in kleine letters terug)
            Dictionary<string, string> namen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string r in db.Where(r => r.StartsWith("2;"))) namen[r.Substring(r.LastIndexOf(';') + 1)] = r.Substring(r.LastIndexOf(';') + 1);
            using (RegistryKey defs = Registry.CurrentUser.OpenSubKey(Tak("Overlay_DB\\Ovl_Def")))
                foreach (string ovl in defs == null ? new string[0] : defs.GetSubKeyNames())
                {
                    string d = "Overlay_DB\\Ovl_Def\\" + ovl, naam;
                    if (!namen.TryGetValue(ovl, out naam)) naam = ovl;
                    db.Add("3;" + linivar(d, "Set", "") + ";" + naam + ";" + linivar(d, "Opt1", "0") + ";" + linivar(d, "Opt2", "0")
                        + ";" + linivar(d, "PageRange", "") + ";" + linivar(d, "File", ""));
                }
            db.AddRange(Get_Ovl_File_Names().Select(f => "5;" + f));
            db.AddRange(Get_Add_pages().Select(p => "6;" + p));
            db.AddRange(Waardenamen("Overlay_DB\\Add_pages_connect").Select(c => "7;" + c));
            return db;
        }

        /// <summary>Schrijft de regels van <see cref="Get_OvlDB"/> terug; de lijsten erin worden vervangen.</summary>
        public static void Put_OVLDB(List<string> db)
        {
            foreach (string lijst in new[] { "Setnames", "Set_Def", "Ovl_Def", "Ovl_Files", "Add_pages", "Add_pages_connect" })
                Del_Registry_key("Overlay_DB\\" + lijst);
            foreach (string regel in db ?? new List<string>())
            {
                string[] d = regel.Split(';');
                switch (d[0])
                {
                    case "1":
                        if (d.Length < 3) break;
                        winivar("Overlay_DB\\Setnames", d[2], d[1]);
                        for (int i = 0; i < SetOpties.Length && i + 3 < d.Length; i++)
                        {
                            string w = i == 1 ? SetVeldUit(d[i + 3]) : i == 3 ? pswd_ToCrypt(SetVeldUit(d[i + 3])) : d[i + 3];
                            winivar("Overlay_DB\\Set_Opt\\" + d[2], SetOpties[i], w);
                        }
                        winivar("Overlay_DB\\Set_Def", d[2], linivar("Overlay_DB\\Set_Opt\\" + d[2], "FrontBack", "1"));
                        break;
                    case "2":
                        if (d.Length > 2) winivar("Overlay_DB\\Set_Def\\" + d[1], d[2], (Waardenamen("Overlay_DB\\Set_Def\\" + d[1]).Length + 1).ToString());
                        break;
                    case "3":
                        if (d.Length < 7) break;
                        string def = "Overlay_DB\\Ovl_Def\\" + d[2];
                        winivar(def, "Set", d[1]);
                        winivar(def, "Opt1", d[3]);
                        winivar(def, "Opt2", d[4]);
                        winivar(def, "PageRange", d[5]);
                        winivar(def, "File", string.Join(";", d, 6, d.Length - 6));
                        break;
                    case "5":
                        winivar("Overlay_DB\\Ovl_Files", regel.Substring(2), "0");
                        break;
                    case "6":
                        winivar("Overlay_DB\\Add_pages", regel.Substring(2), "");
                        break;
                    case "7":
                        winivar("Overlay_DB\\Add_pages_connect", regel.Substring(2), "");
                        break;
                }
            }
        }

        #endregion

        #region teksten

        /// <summary>De taaltabel: regels "LLL:SLEUTEL:tekst" van het gekozen land en het Engels (001).</summary>
        public static List<string> alldata = new List<string>();
        private static readonly Dictionary<string, string> teksten = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Laadt de teksten van een land uit Evriza_Language.dll, met het Engels als terugval;
        /// geeft het land dat gebruikt wordt (1 als er alleen Engels is).</summary>
        public static int trinit(string land)
        {
            land = string.IsNullOrEmpty(land) ? "001" : land;
            alldata = Evriza_Language.Data.Alldata.Where(r => r.Length > 4 && (r.StartsWith(land + ":") || r.StartsWith("001:"))).ToList();
            teksten.Clear();
            bool eigen = false;
            foreach (string regel in alldata)
            {
                int p = regel.IndexOf(':', 4);
                if (p < 0) continue;
                string sleutel = regel.Substring(4, p - 4);
                bool vanLand = regel.StartsWith(land + ":");
                if (vanLand || !teksten.ContainsKey(sleutel)) teksten[sleutel] = regel.Substring(p + 1);
                eigen |= vanLand;
            }
            Teksten.Vertaler = trkw;
            int nummer;
            return eigen && int.TryParse(land, out nummer) ? nummer : 1;
        }

        /// <summary>De tekst bij een sleutel; "*" als die er niet is.</summary>
        public static string trkw(string sleutel)
        {
            if (teksten.Count == 0) trinit(linivar("Opties", "Country", "001"));
            if (debug)
                try { File.AppendAllText(Path.Combine(localdir, "Translate_trace.txt"), sleutel + ";1" + Environment.NewLine, Encoding.UTF8); }
                catch (Exception) { }
            string tekst;
            return sleutel != null && teksten.TryGetValue(sleutel, out tekst) ? tekst : "*";
        }

        #endregion

        #region licentie

        private static EvrizaCloudLicense.Status? stand;

        /// <summary>Vraagt de licentiestand na bij de server (of de coulance van de cache) en onthoudt die.</summary>
        public static void Get_license_info()
        {
            stand = EvrizaCloudLicense.Check();
        }

        private static bool Actief
        {
            get { return stand.HasValue ? EvrizaCloudLicense.MagVerwerken(stand.Value) : EvrizaCloudLicense.IsActive(); }
        }

        /// <summary>0 proef (geen licentie), 1 een gebruiker, 2 meer gebruikers.</summary>
        public static string license_type
        {
            get { return Actief ? Linivar_hash("LicProc", "License_Type", "0", "License_type") : "0"; }
        }

        public static bool license_expired
        {
            get
            {
                if (Actief) return Vervaldatum.HuidigeStand() == Vervaldatum.Stand.Verlopen;
                return EvrizaDemo.Expiry().HasValue && !EvrizaDemo.Active();
            }
        }

        public static string license_email
        {
            get { return Linivar_hash("LicProc", "LicEmailadr", "", "license_email"); }
        }

        // De functies 7, 8 en 11 onder hun naam in de getekende licentie (zie EvrizaLicentiebewijs); 6 heeft er geen.
        private static bool Functie(int nummer, string slug)
        {
            return (Actief && slug != null && EvrizaCloudLicense.HeeftFeature(slug)) || EvrizaDemo.HeeftFeature(nummer);
        }

        public static bool license_feature6 { get { return Functie(6, null); } }
        public static bool license_feature7 { get { return Functie(7, "sets"); } }
        public static bool license_feature8 { get { return Functie(8, "sendready"); } }
        public static bool license_feature11 { get { return Functie(11, "confirm"); } }

        /// <summary>
        /// Mag er verwerkt worden: alleen met een actieve licentie of binnen de ingebouwde proef. "FULL" vraagt het
        /// eerst na bij de server. Bij een weigering wordt het stoptijdstip vastgelegd.
        /// </summary>
        public static bool Processing_Allowed(string soort)
        {
            if (soort == "FULL" || !stand.HasValue) Get_license_info();
            bool mag = Actief || EvrizaDemo.Active();
            Read_ini_vars();
            if (mag != (ds.time_stop_processing == ""))
            {
                ds.time_stop_processing = mag ? "" : Proefanker.Nu().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                Save_stop_time();
            }
            return mag;
        }

        /// <summary>Start de controleronde (PelroRen.exe); "SYNC" wacht tot die klaar is.</summary>
        public static void Run_Check(string soort)
        {
            Start("PelroRen.exe", "", soort == "SYNC");
        }

        public static void Run_PostInstall(string soort)
        {
            Start("Evriza_PostInstall.exe", "", soort == "SYNC");
        }

        /// <summary>Nog geen PostInstall op deze gebruiker: die nu doen.</summary>
        public static void Run_postinstall_check()
        {
            if (linivar("Run", "PostInstall", "0") != "1") Run_PostInstall("SYNC");
        }

        private static void Start(string programma, string argumenten, bool wachten)
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(Programmamap, programma), argumenten) { UseShellExecute = false }))
                    if (wachten) p.WaitForExit();
            }
            catch (Exception ex) { Licentielog.Schrijf(programma + " niet gestart: " + ex.Message); }
        }

        public static int SendReadyProefDagenOver() { return EvrizaCloudLicense.ProefDagenOver(); }

        /// <summary>Heeft de gebruiker bij de installatie voor SendReady gekozen?</summary>
        public static bool SendReadyGewenst() { return linivar("Opties", "SendReady", "0") == "1"; }

        /// <summary>
        /// Het aanbod van SendReady op deze pc: "plek" (een vrije plek van de licentie), "30" (de eenmalige proef
        /// bij een licentie), "14" (meelopen met de ingebouwde proef) of "" (geen aanbod).
        /// </summary>
        public static string SendReadyAanbod()
        {
            if (license_feature8) return "";
            if (EvrizaCloudLicense.SendReadyPlekTeNemen()) return "plek";
            if (EvrizaCloudLicense.IsProef() || EvrizaCloudLicense.ProefAfgewezen()) return "";
            if (Actief) return "30";
            return EvrizaDemo.Active() ? "14" : "";
        }

        /// <summary>Zet het aanbod van <see cref="SendReadyAanbod"/> aan; bij een weigering de reden.</summary>
        public static bool SendReadyAanbodActiveer(out string fout)
        {
            string aanbod = SendReadyAanbod();
            if (aanbod == "plek") return SendReadyPlekNemen(out fout);
            if (aanbod == "")
            {
                fout = SendReadyPlekVolTekst();
                return false;
            }
            fout = "";
            if (aanbod == "14")
            {
                // SendReady loopt mee met de ingebouwde proef en stopt met haar
                Winivar_hash("LicProc", "Demo_sendready", "1", "Demosendready");
                return true;
            }
            string soort;
            return EvrizaCloudLicense.ProefAanvragen(license_email, 30, "sendready", out fout, out soort);
        }

        public static bool SendReadyTrialBeschikbaar()
        {
            string aanbod = SendReadyAanbod();
            return aanbod == "14" || aanbod == "30";
        }

        public static bool SendReadyTrialActiveer(out string fout) { return SendReadyAanbodActiveer(out fout); }

        public static bool SendReadyPlekNemen(out string reden) { return EvrizaCloudLicense.SendReadyPlekNemen(out reden); }

        public static string SendReadyPlekVolTekst()
        {
            return Teksten.T("SR_PLEKKEN_VOL", "All SendReady places of your licence are in use. Ask your administrator for a free place.");
        }

        /// <summary>Kan er een proef op de server (portaal en Confirm) beginnen?</summary>
        public static bool ServerProefMogelijk()
        {
            return !license_feature11 && !EvrizaCloudLicense.IsProef() && !EvrizaCloudLicense.ProefAfgewezen();
        }

        /// <summary>Vraagt de proef op de server aan op het adres van de licentie.</summary>
        public static bool ServerProefStarten(out string mis)
        {
            string soort;
            string adres = license_email.Length > 0 ? license_email : linivar("Product", "EmailAdr", "");
            if (adres.IndexOf('@') < 1)
            {
                mis = Teksten.T("SR_PROEF_EMAIL", "An e-mail address is needed for the trial.");
                return false;
            }
            return EvrizaCloudLicense.ProefAanvragen(adres, out mis, out soort);
        }

        public static bool ConfirmPilotAanbod() { return !license_feature11 && EvrizaCloudLicense.ConfirmPilot(); }

        public static bool ConfirmKnopZichtbaar() { return license_feature11 || ConfirmPilotAanbod(); }

        public static bool AkkoordRouteZichtbaar() { return license_feature11 && EvrizaCloudLicense.ConfirmOpLicentie(); }

        #endregion

        #region programma's en versies

        /// <summary>Telt het gebruik van een programma (Version\Version_...).</summary>
        public static void Program_use_count(string naam)
        {
            int n;
            int.TryParse(linivar("Version", naam, "0"), out n);
            winivar("Version", naam, (n + 1).ToString(CultureInfo.InvariantCulture));
        }

        public static void Program_version_date(string naam, string datum)
        {
            winivar("Version", naam + "_date", datum);
        }

        /// <summary>De programmabestanden uit <see cref="fnames"/> die niet in de installatiemap staan, een per regel.</summary>
        public static string Check_all_Files()
        {
            return string.Concat(fnames.Where(f => !File.Exists(Path.Combine(Programmamap, f))).Select(f => f + Environment.NewLine));
        }

        public static string get_release_date(string formaat)
        {
            return File.GetLastWriteTime(typeof(FB).Assembly.Location).ToString(formaat, CultureInfo.InvariantCulture);
        }

        /// <summary>Vergelijkt twee versies deel voor deel: negatief, 0 of positief; een ontbrekend deel telt als 0.</summary>
        public static int VergelijkVersies(string a, string b)
        {
            string[] x = (a ?? "").Split('.'), y = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p, q;
                int.TryParse(i < x.Length ? x[i] : "0", out p);
                int.TryParse(i < y.Length ? y[i] : "0", out q);
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        /// <summary>De titel met de versie erachter, in zoveel delen als gevraagd (hoogstens vier).</summary>
        public static string Add_Version(string tekst, int delen)
        {
            return tekst + " " + Evriza_versie.Value.ToString(Math.Max(1, Math.Min(4, delen)));
        }

        public static string Get_response_from_url(string url)
        {
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
                return wc.DownloadString(url);
        }

        /// <summary>Is de server van Evriza te bereiken?</summary>
        public static bool Test_online_services()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ApiAdres.Stam);
                req.Timeout = 5000;
                using (req.GetResponse()) return true;
            }
            catch (WebException ex) { return ex.Response != null; }
            catch (Exception) { return false; }
        }

        public static void Start_url(string url)
        {
            try { Process.Start(url); } catch (Exception) { }
        }

        public static void Show_toast(string tekst) { Toon(tekst, ToolTipIcon.Info); }

        public static void Show_toastBelangrijk(string tekst) { Toon(tekst, ToolTipIcon.Warning); }

        private static void Toon(string tekst, ToolTipIcon soort)
        {
            if (!notify_as_toast)
            {
                MessageBox.Show(tekst, "Evriza", MessageBoxButtons.OK, soort == ToolTipIcon.Warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                return;
            }
            using (NotifyIcon ni = new NotifyIcon { Icon = SystemIcons.Information, Visible = true, Text = "Evriza" })
            {
                ni.ShowBalloonTip(8000, "Evriza", tekst, soort);
                for (DateTime tot = DateTime.Now.AddSeconds(8); DateTime.Now < tot; System.Threading.Thread.Sleep(100))
                    Application.DoEvents();
            }
        }

        #endregion

        #region vensterplek

        public static void form_locatie_get(Form f, string sectie)
        {
            int x, y, b, h;
            if (!int.TryParse(linivar(sectie, "F1Left", ""), out x) || !int.TryParse(linivar(sectie, "F1Top", ""), out y)) return;
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(x, y);
            if (int.TryParse(linivar(sectie, "F1Width", ""), out b) && int.TryParse(linivar(sectie, "F1Height", ""), out h) && b > 0 && h > 0)
                f.Size = new Size(b, h);
            form_locatie_test(f);
        }

        public static void form_locatie_save(Form f, string sectie)
        {
            if (f.WindowState != FormWindowState.Normal) return;
            winivar(sectie, "F1Left", f.Left.ToString(CultureInfo.InvariantCulture));
            winivar(sectie, "F1Top", f.Top.ToString(CultureInfo.InvariantCulture));
            winivar(sectie, "F1Width", f.Width.ToString(CultureInfo.InvariantCulture));
            winivar(sectie, "F1Height", f.Height.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Staat het venster buiten elk scherm, dan komt het midden op het hoofdscherm.</summary>
        public static void form_locatie_test(Form f)
        {
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(f.Bounds))) return;
            Rectangle w = Screen.PrimaryScreen.WorkingArea;
            f.Location = new Point(w.Left + Math.Max(0, (w.Width - f.Width) / 2), w.Top + Math.Max(0, (w.Height - f.Height) / 2));
        }

        /// <summary>Tekent een pagina van een PDF passend in het plaatje; met soort "name" komt de bestandsnaam in het label.
        /// Kan het bestand niet getekend worden, dan blijft het plaatje leeg.</summary>
        public static void Page_proj_image(string bestand, PictureBox pic, int pagina, string soort, Label naam)
        {
            if (naam != null && string.Equals(soort, "name", StringComparison.OrdinalIgnoreCase)) naam.Text = Path.GetFileName(bestand ?? "");
            pic.Image = null;   // not disposed: callers hand the image on to other boxes
            try
            {
                pic.SizeMode = PictureBoxSizeMode.Zoom;
                pic.Image = TalbeNia.PdfiumRenderer.RenderPage(File.ReadAllBytes(bestand), pagina, 48);
            }
            catch (Exception) { }
        }

        #endregion

        #region versleutelen

        public static string MD5Hash(string tekst)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(tekst ?? "")).Select(b => b.ToString("x2")));
        }

        /// <summary>Een wachtwoord voor in het register, alleen door deze gebruiker op deze pc terug te lezen.</summary>
        public static string pswd_ToCrypt(string wachtwoord)
        {
            if (string.IsNullOrEmpty(wachtwoord)) return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(wachtwoord), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>Het wachtwoord terug; leeg als het niet gezet is of hier niet te lezen is.</summary>
        public static string pswd_FromCrypt(string opgeslagen)
        {
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(opgeslagen ?? ""), null, DataProtectionScope.CurrentUser)); }
            catch (Exception) { return ""; }
        }

        /// <summary>Een veld voor een ";"-regel van de briefpapierdatabase.</summary>
        public static string SetVeldIn(string veld)
        {
            return (veld ?? "").Replace("%", "%25").Replace(";", "%3B");
        }

        public static string SetVeldUit(string veld)
        {
            return (veld ?? "").Replace("%3B", ";").Replace("%25", "%");
        }

        #endregion
    }
}
