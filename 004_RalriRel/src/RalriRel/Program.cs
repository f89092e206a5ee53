/*
 * Command-line tool that packs the current user's settings, linked files and licence key into one
 * `.exp` zip archive, or unpacks such an archive onto this PC. Main checks and initialises through
 * ObneVio, then get_exec_parms fills the static flags, function and filenaam that every later
 * method reads. Export goes do_export → Exporteer. Import goes do_import → Importeer, which first
 * runs Exporteer into a backup. All archive work shares the single folder from WerkDir, so
 * Exporteer and Importeer must not overlap. Import results go to the text file at UitkomstPad as
 * key=value lines for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
namespace RalriRel
{
    class Program
    {
        /// <summary>
        /// Set by /settings-only; Importeer then applies only the settings and copies no files from
        /// the archive.
        /// </summary>
        private static bool alleenInstellingen = false;
        /// <summary>
        /// Set by /support; drops key files, the licence file and the source folders from an
        /// export. MaakReservekopie clears it for the length of a backup.
        /// </summary>
        private static bool voorSupport = false;
        /// <summary>
        /// Set by /zonder-bestanden; Exporteer then packs no files at all, only settings and
        /// licence.
        /// </summary>
        private static bool zonderBestanden = false;
        /// <summary>
        /// Holds "", "EXPORT", "IMPORT" or "/?" once get_exec_parms has run; Main branches on it.
        /// </summary>
        private static string function = "";
        /// <summary>
        /// First argument that is neither a switch nor the function word. The original spelling and
        /// case are kept.
        /// </summary>
        private static string filenaam = "";
        /// <summary>
        /// MaakReservekopie keeps this many of the newest backups and deletes older ones.
        /// </summary>
        private const int RESERVEKOPIEEN = 5;
        /// <summary>
        /// Compared against lowercased extensions, so matching ignores case.
        /// </summary>
        private static readonly string[] SLEUTEL_EXTENSIES = {".pfx", ".p12", ".pvk", ".pfk"};
        /// <summary>
        /// Whitelist used by BestandMag; any extension not listed here is never exported or
        /// imported.
        /// </summary>
        private static readonly string[] BESTAND_EXTENSIES = {".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".pfx", ".p12", ".pvk", ".pfk", ".txt", ".rtf", ".bron"};
        // traceerbestanden, telkens opnieuw door elk programma aangemaakt
        private static readonly string[] BESTANDEN_NIET_MEE = {"translate_trace.txt", "draritor_trace.txt", "checkextlog.txt", "peldavex.log.txt", "dragdrop-verslag.txt"};
        static void Main(string[] args)
        {
            // Runs before anything else so that no settings are read or written if this check
            // stops the program.
            ObneVio.Handtekening.Controleer();
            ObneVio.Foutvanger.Installeer("Evriza Import/Export", false);
            ObneVio.FB.IniFile();
            // The date comes from the assembly version, not from the file time, so copied files
            // report the same value.
            string use_m_date = get_asm_date();
            ObneVio.FB.Program_use_count("Version_ImpExp");
            ObneVio.FB.Program_version_date("Version_ImpExp", use_m_date);
            get_exec_parms(args);
            if (function == "EXPORT")
            {
                ObneVio.FB.Run_postinstall_check();
                do_export();
            }
            else if (function == "IMPORT")
            {
                // Run_postinstall_check runs after every import, even a failed one; the steps
                // below run only when Importeer reported success.
                bool importOk = do_import(filenaam);
                ObneVio.FB.Run_postinstall_check();
                // na een import weer hetzelfde als na een installatie
                if (importOk)
                {
                    ObneVio.FB.winivar("Run", "Checkdated", "01-01-2013");
                    ObneVio.FB.Processing_Allowed("FULL");
                    ObneVio.HuisstijlOverzet.Standaard();
                    ObneVio.FB.Run_Check("SYNC");
                }
            }
            else if (function == "/?")
            {
                // get_exec_parms has already shown the usage box, so nothing is left to do.
                Application.Exit();
            }
            else
            {
                MessageBox.Show("Invalid function parameter  :" + function, "Debug parameters");
            }
        }
        /// <summary>
        /// Reads Build as days and Revision as two-second units after 2000-01-01. For example,
        /// Build 1 and Revision 30 give one day plus 60 seconds after that base, returned as
        /// yyyy-MM-dd HH:mm:ss.
        /// </summary>
        private static string get_asm_date()
        {
            string usedate_format = "yyyy-MM-dd HH:mm:ss";
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            DateTime dt;
            DateTime build_start = new DateTime(2000, 01, 01);
            build_start = build_start.AddDays(version.Build);
            dt = build_start.AddSeconds(version.Revision * 2);
            return dt.ToString(usedate_format);
        }
        /// <summary>
        /// Switches are matched case-insensitively and may appear in any order. Only the first
        /// IMPORT/EXPORT word and the first other value count; later ones are ignored. For example,
        /// `Import "D:\a.exp" /settings-only` gives function IMPORT, filenaam D:\a.exp and
        /// alleenInstellingen true.
        /// </summary>
        private static void get_exec_parms(string[] parms)
        {
            foreach (string raw in parms)
            {
                // een pad met afsluitende backslash kan een losse aanhaling overhouden
                string parm = raw.Trim().Trim('"');
                if (parm.Length == 0)
                {
                    continue;
                }
                string upper = parm.ToUpperInvariant();
                if (upper == "/?")
                {
                    MessageBox.Show(
                        "RalriRel.exe Export [\"bestand.exp\"] [/support] [/zonder-bestanden]" + Environment.NewLine +
                        "RalriRel.exe Import \"bestand.exp\" [/settings-only]",
                        "RalriRel");
                    function = "/?";
                    // Returns at once, so arguments after /? are never parsed and the defaults
                    // below are not filled in.
                    return;
                }
                if (upper == "/SETTINGS-ONLY" || upper == "/SETTINGSONLY")
                {
                    alleenInstellingen = true;
                }
                else if (upper == "/SUPPORT")
                {
                    voorSupport = true;
                }
                else if (upper == "/ZONDER-BESTANDEN")
                {
                    zonderBestanden = true;
                }
                else
                {
                    // The function word counts only while function is still empty, so in `Export
                    // Import` the second word becomes the file name.
                    if (function == "" && (upper == "IMPORT" || upper == "EXPORT"))
                    {
                        function = upper;
                        continue;
                    }
                    if (filenaam == "")
                    {
                        filenaam = parm;
                    }
                }
            }
            if (function == "")
            {
                // With no function word, running without arguments performs an export.
                function = "EXPORT";
            }
            if (filenaam == "")
            {
                // The default file lies in the Personal folder and is named after the Windows
                // user. Import uses the same default, so an export and an import without a path
                // meet in that file.
                filenaam = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Evriza_" + Environment.UserName + ".exp");
            }
            return;
        }
        // --------------------------------------------------------------------
        // paden
        // --------------------------------------------------------------------
        private static string EvrizaDir()
        {
            // Root for own files, backups, the working folder, the outcome file and the error log.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");
        }
        // werkmap voor het in- en uitpakken
        private static string WerkDir()
        {
            // Emptied and recreated by both Exporteer and Importeer, so its contents belong to
            // whichever one ran last.
            return Path.Combine(EvrizaDir(), "Temp", "impexp");
        }
        private static string UitkomstPad()
        {
            return Path.Combine(EvrizaDir(), "Temp", "impexp-uitkomst.txt");
        }
        // mag een bestand van Evriza zelf mee
        private static bool BestandMag(string pad)
        {
            // Lowercased first, so the list and extension checks ignore case. For example,
            // "Peldavex.log.txt" is excluded by BESTANDEN_NIET_MEE even though its .txt extension
            // would otherwise pass.
            string naam = Path.GetFileName(pad).ToLowerInvariant();
            if (Array.IndexOf(BESTANDEN_NIET_MEE, naam) >= 0)
            {
                return false;
            }
            if (voorSupport && Array.IndexOf(SLEUTEL_EXTENSIES, Path.GetExtension(naam)) >= 0)
            {
                return false;
            }
            // logbestanden gaan niet mee
            if (naam.EndsWith(".log"))
            {
                return false;
            }
            return Array.IndexOf(BESTAND_EXTENSIES, Path.GetExtension(naam)) >= 0;
        }
        // de buiten Evriza gekozen bestanden: overlay, handtekening, voorblad,
        // achterblad, toegevoegde pagina's en sleutelbestand
        private static List<string> BestandenVanElders()
        {
            List<string> kandidaten = new List<string>();
            // Each ObneVio lookup is wrapped separately, so one that throws does not drop the
            // results of another. A throw inside the large third block skips the rest of that
            // block.
            try
            {
                kandidaten.AddRange(ObneVio.FB.Get_Ovl_File_Names());
            }
            catch
            {
            }
            try
            {
                kandidaten.AddRange(ObneVio.FB.Get_Sign_File_Names());
            }
            catch
            {
            }
            try
            {
                // Front and trail pages count only when their flag is anything other than "n".
                if (ObneVio.FB.linivar("Addpages", "Front", "n") != "n")
                {
                    kandidaten.Add(ObneVio.FB.linivar("Addpages", "FrontFile", ""));
                }
                if (ObneVio.FB.linivar("Addpages", "Trail", "n") != "n")
                {
                    kandidaten.Add(ObneVio.FB.linivar("Addpages", "TrailFile", ""));
                }
                // het pad is het derde veld van elke toegevoegde pagina
                foreach (string pagina in ObneVio.FB.Get_Add_pages())
                {
                    string[] d = pagina.Split(';');
                    // Entries with fewer than three fields have no path and are skipped.
                    if (d.Length > 2)
                    {
                        kandidaten.Add(d[2]);
                    }
                }
                kandidaten.Add(ObneVio.FB.linivar("Signing", "SignImage", ""));
                kandidaten.Add(ObneVio.FB.linivar("Signing", "PVKFile", ""));
                kandidaten.Add(ObneVio.FB.linivar("Overlay", "Brief papier", ""));
                kandidaten.Add(ObneVio.FB.linivar("Overlay", "Volg papier", ""));
                kandidaten.Add(ObneVio.FB.linivar("Opties", "BriefPapier", ""));
                kandidaten.Add(ObneVio.FB.linivar("Opties", "VolgPapier", ""));
            }
            catch
            {
            }
            // dubbelen weg; bestanden onderin EvrizaDir staan er al
            string volkerenOnder = EvrizaDir().TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant() + Path.DirectorySeparatorChar;
            List<string> bestanden = new List<string>();
            foreach (string pad in kandidaten)
            {
                // Empty settings and paths that no longer exist are dropped. A setting that points
                // to a missing file therefore exports unchanged.
                if (string.IsNullOrEmpty(pad) || !File.Exists(pad))
                {
                    continue;
                }
                // Only files lying directly in EvrizaDir are skipped, because Exporteer packs
                // those already. Files in its subfolders stay in the list.
                if ((Path.GetDirectoryName(pad) + Path.DirectorySeparatorChar).ToLowerInvariant() == volkerenOnder)
                {
                    continue;
                }
                // Duplicate paths are removed by an ordinal case-insensitive comparison, so the
                // first spelling seen is the one kept.
                if (bestanden.Any(n => n.Equals(pad, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                bestanden.Add(pad);
            }
            return bestanden;
        }
        // --------------------------------------------------------------------
        // vertalen in paden
        // --------------------------------------------------------------------
        // hoofdletterongevoelig vervangen; een $ in de vervanging blijft letterlijk
        private static string Vervang(string tekst, string van, string naar)
        {
            // Returns the text unchanged for an empty search string or no match, so no regex is
            // built in the common case.
            if (string.IsNullOrEmpty(van) || tekst.IndexOf(van, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return tekst;
            }
            // The search text is escaped so backslashes and dots in paths match literally. For
            // example, replacing "C:\Data" with "D:\$x" turns "c:\data\logo.png" into
            // "D:\$x\logo.png".
            return System.Text.RegularExpressions.Regex.Replace(
                tekst, System.Text.RegularExpressions.Regex.Escape(van), naar.Replace("$", "$$"),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        private static string LokaalMap()
        {
            // The trailing backslash is trimmed so a replaced folder leaves the following
            // separator in place.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\');
        }
        private static string ProfielMap()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
        }
        // --------------------------------------------------------------------
        // export
        // --------------------------------------------------------------------
        private static void do_export()
        {
            // aantal exports bijhouden
            ObneVio.FB.IniFile();
            int aantal;
            // A missing or unreadable count parses as 0, so the stored export counter restarts at
            // 1.
            int.TryParse(ObneVio.FB.linivar("DMRO", "Export", "0"), out aantal);
            ObneVio.FB.winivar("DMRO", "Export", (aantal + 1).ToString());
            Exporteer(filenaam);
        }
        // reservekopie van de huidige instellingen voor een import; alleen de
        // nieuwste RESERVEKOPIEEN blijven bewaard
        private static string MaakReservekopie()
        {
            // Any failure is logged and gives null; Importeer then carries on without a backup.
            try
            {
                string map = Path.Combine(EvrizaDir(), "Reservekopie");
                Directory.CreateDirectory(map);
                string pad = Path.Combine(map, "voor-import-" + DateTime.Now.ToString("yyyyMMdd-HHmmss",
                    System.Globalization.CultureInfo.InvariantCulture) + ".exp");
                // A backup must be a full export, so the caller's support and no-files flags are
                // switched off. The finally block restores them even if Exporteer throws.
                bool zonderBestandenWas = zonderBestanden;
                bool voorSupportWas = voorSupport;
                zonderBestanden = false;
                voorSupport = false;
                try
                {
                    Exporteer(pad);
                }
                finally
                {
                    zonderBestanden = zonderBestandenWas;
                    voorSupport = voorSupportWas;
                }
                // de nieuwste telt; oudere worden weggeruimd
                foreach (string oud in Directory.GetFiles(map, "voor-import-*.exp").OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase).Skip(RESERVEKOPIEEN))
                {
                    try
                    {
                        File.Delete(oud);
                    }
                    catch
                    {
                    }
                }
                // Returns the path only if the archive was really written.
                return File.Exists(pad) ? pad : null;
            }
            catch (Exception ex)
            {
                Foutvanger_log("reservekopie: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Builds settings.reg, an optional licentie.txt and a files folder in WerkDir, then zips
        /// that folder to the target. Importeer reads exactly these names back.
        /// </summary>
        private static void Exporteer(string doelpad)
        {
            string pad = doelpad;
            if (Path.GetExtension(pad).ToLowerInvariant() != ".exp")
            {
                // Any other extension is replaced, so "backup.zip" is written as "backup.exp".
                pad = Path.ChangeExtension(pad, ".exp");
            }
            string werk = WerkDir();
            if (Directory.Exists(werk))
            {
                Directory.Delete(werk, true);
            }
            Directory.CreateDirectory(Path.Combine(werk, "files"));
            // oude en nieuwe paden van de meegenomen bestanden
            List<KeyValuePair<string, string>> vertaal = new List<KeyValuePair<string, string>>();
            // Seeded with the names of EvrizaDir's top-level files, so files from elsewhere never
            // overwrite them inside the archive's files folder.
            HashSet<string> eigen = new HashSet<string>(Directory.GetFiles(EvrizaDir()).Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            // de buiten Evriza gekozen bestanden gaan mee, tenzij zonder bestanden
            if (!zonderBestanden)
            {
                foreach (string pad0 in BestandenVanElders())
            {
                // In support mode, key files are skipped here as well as in BestandMag.
                if (voorSupport && Array.IndexOf(SLEUTEL_EXTENSIES, Path.GetExtension(pad0).ToLowerInvariant()) >= 0)
                {
                    continue;
                }
                // een bestand uit een submap van Evriza (Handtekeningen) houdt die submap
                string naam0 = pad0.StartsWith(EvrizaDir() + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? pad0.Substring(EvrizaDir().Length + 1) : Path.GetFileName(pad0);
                // gelijke namen uit andere mappen krijgen een volgnummer
                int telling = 2;
                // Each taken name gets the next number. If logo.png is already used, an outside
                // logo.png becomes "logo (2).png"; a third becomes "logo (3).png".
                while (eigen.Contains(naam0))
                {
                    naam0 = Path.GetFileNameWithoutExtension(pad0) + " (" + telling + ")" + Path.GetExtension(pad0);
                    telling++;
                }
                eigen.Add(naam0);
                try
                {
                    // Creates the subfolder for names that keep a relative path below EvrizaDir.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(werk, "files", naam0)));
                    File.Copy(pad0, Path.Combine(werk, "files", naam0), true);
                    // The new path is where Importeer will place the file, EvrizaDir plus the
                    // archive name. It is recorded only after a successful copy, so a file that
                    // failed to copy keeps its old path in the settings.
                    vertaal.Add(new KeyValuePair<string, string>(pad0, Path.Combine(EvrizaDir(), naam0)));
                }
                catch
                {
                }
            }
            }
            // per waarde vertalen, eenmaal en niet aan de hand van andere vertalingen
            string lokaal = LokaalMap();
            string profiel = ProfielMap();
            // Order matters. File paths are rewritten first into EvrizaDir, which lies under the
            // local folder, so the next step turns them into %LOCALAPPDATA% paths. The local
            // folder is replaced before the profile because it normally sits inside the profile.
            // Swapping them would leave "%USERPROFILE%\AppData\Local".
            Func<string, string> nr = t =>
            {
                foreach (var v in vertaal)
                {
                    t = Vervang(t, v.Key, v.Value);
                }
                t = Vervang(t, lokaal, "%LOCALAPPDATA%");
                t = Vervang(t, profiel, "%USERPROFILE%");
                return t;
            };
            // alleen de paden van de meegenomen bestanden vertalen
            Func<string, string> vertaalBestanden = t =>
            {
                foreach (var v in vertaal)
                {
                    t = Vervang(t, v.Key, v.Value);
                }
                return t;
            };
            // Both the full translation and the files-only translation are passed to Lees along
            // with the support flag.
            ObneVio.Instellingenbestand.Inhoud inhoud = ObneVio.Instellingenbestand.Lees(ObneVio.FB.IniFile(), voorSupport, nr, vertaalBestanden);
            if (!voorSupport)
            {
                // de mappen van de bron-pc
                inhoud.BronLokaal = lokaal;
                inhoud.BronProfiel = profiel;
            }
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(werk, "settings.reg"), ObneVio.Instellingenbestand.Schrijf(inhoud), new UTF8Encoding(false));
            // de licentiesleutel gaat apart mee, niet bij een support-export
            string sleutel = "";
            try
            {
                // A throw leaves the key empty, and the export continues without a licence file.
                sleutel = ObneVio.EvrizaCloudLicense.HuidigeSleutel();
            }
            catch
            {
            }
            if (sleutel.Length > 0 && !voorSupport)
            {
                File.WriteAllText(Path.Combine(werk, "licentie.txt"), sleutel);
            }
            // de eigen bestanden van Evriza
            string fout = default(string);
            if (!zonderBestanden)
            {
                foreach (string eigenPad in Directory.GetFiles(EvrizaDir()))
                {
                // Only top-level files that pass BestandMag are copied. A failed copy is reported
                // on standard error and the export goes on.
                if (BestandMag(eigenPad) && !ObneVio.Bestand.Kopieer(eigenPad, Path.Combine(werk, "files", Path.GetFileName(eigenPad)), true, out fout))
                {
                    Console.Error.WriteLine(fout);
                }
            }
            }
            if (File.Exists(pad))
            {
                // The old archive is removed because ZipFile.CreateFromDirectory fails when the
                // target file already exists.
                File.Delete(pad);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pad)));
            ZipFile.CreateFromDirectory(werk, pad);
            try
            {
                // Removing the working folder is best effort; the archive is already complete at
                // this point.
                Directory.Delete(werk, true);
            }
            catch
            {
            }
        }
        // --------------------------------------------------------------------
        // import
        // --------------------------------------------------------------------
        private static bool do_import(string bestand)
        {
            // aantal imports bijhouden
            ObneVio.FB.IniFile();
            int aantal;
            // Same counter logic as do_export, under the Import key.
            int.TryParse(ObneVio.FB.linivar("DMRO", "Import", "0"), out aantal);
            ObneVio.FB.winivar("DMRO", "Import", (aantal + 1).ToString());
            // de uitkomst komt in UitkomstPad voor de aanroeper
            List<string> uitkomst = new List<string>();
            try
            {
                // Any earlier outcome file is removed first, so the caller never reads a stale
                // result if this run fails before writing.
                File.Delete(UitkomstPad());
            }
            catch
            {
            }
            try
            {
                return Importeer(bestand, uitkomst);
            }
            catch (Exception ex)
            {
                uitkomst.Add("status=fout");
                // Line breaks are flattened so the message stays one key=value line.
                uitkomst.Add("fout=" + ex.Message.Replace("\r", " ").Replace("\n", " "));
                return false;
            }
            finally
            {
                // The outcome file is written on every path, including after an exception.
                // Afterwards the working folder is removed.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(UitkomstPad()));
                    File.WriteAllLines(UitkomstPad(), uitkomst, Encoding.UTF8);
                }
                catch
                {
                }
                try
                {
                    Directory.Delete(WerkDir(), true);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Returns false only for the rejections below, a missing settings file or a refusal by
        /// Toepassen. Failed values, failed file copies and a failed licence activation are
        /// reported in the outcome but still return true.
        /// </summary>
        private static bool Importeer(string bestand, List<string> uitkomst)
        {
            // The three checks run before the backup, so a rejected import leaves no backup
            // behind.
            if (!File.Exists(bestand))
            {
                uitkomst.Add("status=fout");
                uitkomst.Add("fout=bestand niet gevonden: " + bestand);
                return false;
            }
            // niet importeren terwijl SendReady open is
            if (Process.GetProcessesByName("Evriza_SendReady").Length != 0)
            {
                uitkomst.Add("status=sendready_open");
                return false;
            }
            // een set-bestand hoort niet bij deze import
            if (bestand.EndsWith(".fabset", StringComparison.OrdinalIgnoreCase))
            {
                uitkomst.Add("status=setbestand");
                return false;
            }
            // eerst een reservekopie van de huidige instellingen
            string reservekopie = MaakReservekopie();
            if (reservekopie != null)
            {
                uitkomst.Add("reservekopie=" + reservekopie);
            }
            string werk = WerkDir();
            if (Directory.Exists(werk))
            {
                Directory.Delete(werk, true);
            }
            Directory.CreateDirectory(werk);
            string settings;
            string licentie = "";
            string map = "";
            if (Path.GetExtension(bestand).ToLowerInvariant() == ".exp")
            {
                // An .exp archive holds settings.reg, licentie.txt and files at its root, matching
                // what Exporteer writes.
                ZipFile.ExtractToDirectory(bestand, werk);
                settings = Path.Combine(werk, "settings.reg");
                map = Path.Combine(werk, "files");
                string lic = Path.Combine(werk, "licentie.txt");
                if (File.Exists(lic))
                {
                    licentie = File.ReadAllText(lic).Trim();
                }
            }
            else
            {
                // de oude indeling, bestand.reg met overzetbestand.zip ernaast
                settings = bestand;
                // For example, "oud.reg" takes its files from "oud.zip" in the same folder, if
                // that zip exists.
                string zip = Path.ChangeExtension(bestand, ".zip");
                if (File.Exists(zip))
                {
                    map = Path.Combine(werk, "files");
                    ZipFile.ExtractToDirectory(zip, map);
                }
            }
            if (!File.Exists(settings))
            {
                uitkomst.Add("status=fout");
                uitkomst.Add("fout=geen instellingen in het bestand");
                return false;
            }
            string regtekst = File.ReadAllText(settings);
            string pad = ObneVio.FB.IniFile();
            // Passes only the file name of the ini path, the part after the last backslash.
            string eigen = pad.Substring(pad.LastIndexOf('\\') + 1);
            ObneVio.Instellingenbestand.Inhoud inhoud = ObneVio.Instellingenbestand.Parse(regtekst, eigen);
            // in het oude formaat staat de licentiecode tussen de instellingen;
            // die wordt apart genomen en niet opnieuw geschreven
            if (inhoud.OudFormaat)
            {
                foreach (var k in inhoud.Sleutels)
                {
                    // ToList copies the matches so values can be removed from k.Waarden during the
                    // loop. The first code found is used only when the archive had no
                    // licentie.txt, but every Licensecode value is removed.
                    foreach (var w in k.Waarden.Where(w => w.Naam == "Licensecode").ToList())
                    {
                        if (licentie == "")
                        {
                            licentie = (w.Data as string ?? "").Trim();
                        }
                        k.Waarden.Remove(w);
                    }
                }
            }
            // plaatshouders terug naar de mappen van deze gebruiker
            string lokaal = LokaalMap();
            string profiel = ProfielMap();
            string gebruiker = Environment.UserName;
            Func<string, string> nr = t =>
            {
                t = Vervang(t, "%LOCALAPPDATA%", lokaal);
                t = Vervang(t, "%USERPROFILE%", profiel);
                // This placeholder is replaced case-sensitively and only between backslashes,
                // unlike the two replacements above it.
                return t.Replace("\\%username%\\", "\\" + gebruiker + "\\");
            };
            ObneVio.Instellingenbestand.Uitkomst resultaat = ObneVio.Instellingenbestand.Toepassen(
                inhoud, pad, nr, ObneVio.Instellingenbestand.NaamNaarOntvanger(inhoud, lokaal, profiel));
            if (resultaat.Geweigerd)
            {
                // Only the reason "support" gets its own status; every other refusal is reported
                // as fout.
                uitkomst.Add("status=" + (resultaat.Reden == "support" ? "support" : "fout"));
                uitkomst.Add("fout=" + resultaat.Reden);
                return false;
            }
            uitkomst.Add("status=ok");
            uitkomst.Add("geschreven=" + resultaat.Geschreven);
            uitkomst.Add("mislukt=" + resultaat.Mislukt);
            // The outcome lists at most 20 errors, but the log line below holds all of them.
            foreach (string fout in resultaat.Fouten.Take(20))
            {
                uitkomst.Add("fout=" + fout);
            }
            // instellingen waarvoor opnieuw een wachtwoord nodig is
            foreach (string wachtwoord in resultaat.WachtwoordNodig.Distinct())
            {
                uitkomst.Add("wachtwoord=" + wachtwoord);
            }
            if (resultaat.Fouten.Count > 0)
            {
                Foutvanger_log("import: " + string.Join(" | ", resultaat.Fouten));
            }
            // bestanden die bij de gelinkte instellingen horen
            string kopieerFout = default(string);
            if (!alleenInstellingen && map != "" && Directory.Exists(map))
            {
                // Searches recursively, so subfolders such as those kept by Exporteer return to
                // the same relative place under EvrizaDir. The target folder is created even for a
                // file BestandMag then rejects.
                foreach (string bestandPad in Directory.GetFiles(map, "*", SearchOption.AllDirectories))
                {
                string doel = Path.Combine(EvrizaDir(), bestandPad.Substring(map.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(doel));
                if (BestandMag(bestandPad) && !ObneVio.Bestand.Kopieer(bestandPad, doel, true, out kopieerFout))
                {
                    uitkomst.Add("fout=" + kopieerFout);
                }
            }
            }
            // de licentie op deze pc activeren
            if (licentie.Length > 0)
            {
                string antwoord;
                try
                {
                    // A cloud key registers a seat and a proof is activated. Any other code is
                    // tried as a takeover, and its boolean result is mapped to "Active" or
                    // "Invalid".
                    if (ObneVio.EvrizaCloudLicense.IsCloudKey(licentie))
                    {
                        antwoord = ObneVio.EvrizaCloudLicense.RegisterSeat(licentie).ToString();
                    }
                    else if (ObneVio.EvrizaLicentiebewijs.IsBewijs(licentie))
                    {
                        antwoord = ObneVio.EvrizaCloudLicense.ActiveerBewijs(licentie).ToString();
                    }
                    else
                    {
                        antwoord = ObneVio.EvrizaCloudLicense.ProbeerOvernameMetCode(licentie)
                            ? "Active" : "Invalid";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is reported as Offline with its message, and the import itself
                    // still succeeds.
                    antwoord = "Offline (" + ex.Message + ")";
                }
                uitkomst.Add("licentie=" + antwoord);
                if (antwoord != "Active")
                {
                    // The key is written into the outcome when activation did not give "Active",
                    // so the caller can still show or retry it.
                    uitkomst.Add("sleutel=" + licentie);
                }
            }
            else
            {
                uitkomst.Add("licentie=geen");
            }
            return true;
        }
        // schrijft een regel in het eigen foutlog
        private static void Foutvanger_log(string regel)
        {
            try
            {
                // Appends one timestamped line per call. Any write error is ignored, so logging
                // never stops an export or import.
                File.AppendAllText(Path.Combine(EvrizaDir(), "fout-Evriza_Import_Export.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + regel + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }
    }
}
