/*
 * Keeps a set of per-user registry values and converter parameter files consistent, and changes
 * only what differs from the expected state. Controleer is the entry point. It works out a temp
 * folder and the install folder, fixes values under the two HKCU keys, creates the three profile
 * files if they are missing, and then repairs the temp path and options in the active parameter
 * file. Each change is added to a shared log, which Controleer appends to a log file and returns.
 * WachtOpPdf is separate from this flow: it polls until a file exists and can be opened
 * exclusively.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Reflection;

namespace ObneVio
{
    // Houdt de instellingen van Evriza PDF Creator op peil. De pstill-parameters horen in %LOCALAPPDATA%\fabreasy\pstill.
    public static class Printerinstellingen
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER. CreateSubKey opens the key, or creates it if it is
        /// missing.
        /// </summary>
        private const string PRINTER = @"Software\Evriza PDF Creator (Printer)";
        private const string PSTILL = @"Software\pstill";

        /// <summary>
        /// Written as the active file's first line when that file is missing or blank, with %temp%
        /// replaced by the resolved folder. The %1% and %2% placeholders are left in the text.
        /// </summary>
        public const string PSTILL_STANDAARD = "-M \"docproducer=Evriza PDF Creator\" -M ident=EVRIZA -M defaultall -M cmykprofile=profiles\\default_cmyk_profile.icm -a 2 -J 75 -C -d 300/150/300 -R 0 -C -p -s -T \"%temp%\" -o \"%1%\" \"%2%\"";

        public const string PSTILL_MEDIUM = "-M \"docproducer=Evriza PDF Creator\" -M ident=EVRIZA -M defaultall -M cmykprofile=profiles\\default_cmyk_profile.icm -a 3 -J 75 -C -d 300/150/300 -R 0 -C -p -s -T \"%temp%\" -o \"%1%\" \"%2%\"";

        /// <summary>
        /// This and the neighbouring profile strings are written only when their file does not
        /// exist yet, so a user's edits to those files survive.
        /// </summary>
        public const string PSTILL_LAAG = "-M \"docproducer=Evriza PDF Creator\" -M ident=EVRIZA -M defaultall -d 300/96/200 -M bicubicResize -C -J 60 -M optimizeText -a 3 -s -T \"%temp%\" -o \"%1%\" \"%2%\"";

        public const string PSTILL_HOOG = "-M \"docproducer=Evriza PDF Creator\" -M ident=EVRIZA -M defaultall -M cmykprofile=profiles\\default_cmyk_profile.icm -M optimizeText -d 800 -M bicubicResize -m Xspot -m Xoverprint -m XimgAsCMYK -J 95 -a 6 -M preserveJPEG -s -T \"%temp%\" -o \"%1%\" \"%2%\"";

        // De praktische map van de pstill-parameters.
        public static string PstillMap()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza", "pstill");
        }

        // Controleert en herstelt telkens: alleen wat afwijkt wordt bijgewerkt, dus een tweede run verandert niets.
        public static string Controleer()
        {
            // Collects one line per change. If it is still empty at the end, nothing was modified.
            StringBuilder log = new StringBuilder();
            try
            {
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // De volle %temp% van de gebruiker; een genummerde sessiemap daarin wordt afgeknipt.
                string temp = "";
                // If the temp path cannot be resolved, the exception is swallowed and the empty
                // string falls through to the LOCALAPPDATA\Temp fallback below.
                try { temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\'); }
                catch (Exception) { }
                temp = ZonderSessiemap(temp, localApp);
                if (temp == "" || !Directory.Exists(temp))
                {
                    temp = Path.Combine(localApp, "Temp");
                    Directory.CreateDirectory(temp);
                }

                // Het aankoppelprogramma speelt alleen buiten de ontwikkelomgeving.
                string locatie = Assembly.GetExecutingAssembly().Location;
                string installatie = string.IsNullOrEmpty(locatie) ? "" : Path.GetDirectoryName(locatie);
                // Treats the run as a development build when there is no location, or the folder
                // contains \bin\ or ends in \Release or \Debug. For example, C:\src\app\bin\Debug
                // skips all registry link repairs.
                bool ontwikkelen = installatie == "" || installatie.IndexOf(@"\bin\", StringComparison.OrdinalIgnoreCase) >= 0
                    || installatie.EndsWith(@"\Release", StringComparison.OrdinalIgnoreCase) || installatie.EndsWith(@"\Debug", StringComparison.OrdinalIgnoreCase);
                string aankoppelen = ontwikkelen ? "" : Path.Combine(installatie, "evriza_toolbar.exe");

                // Vaste waarden van de printer
                using (RegistryKey printer = Registry.CurrentUser.CreateSubKey(PRINTER))
                {
                    // De koppeling wordt alleen hersteld als het programma hier staat en de huidige koppeling niet werkt.
                    if (!ontwikkelen && File.Exists(aankoppelen) && !KoppelingWerkt(printer))
                    {
                        // These two link values use altijd true, so they are overwritten whenever
                        // they differ. That only happens when the existing link has been judged
                        // broken.
                        Zet(printer, "InstallPath", installatie, log, true);
                        Zet(printer, "EXE", "\"" + aankoppelen + "\" \"%1\"", log, true);
                    }
                    // With altijd false, a value is written only when it is empty, so any value
                    // the user already set is kept.
                    Zet(printer, "BypassSaveAs", "1", log, false);
                    Zet(printer, "ViewPDF", "1", log, false);
                    Zet(printer, "LocalAppData", localApp + Path.DirectorySeparatorChar, log, true);
                    string uitvoer = Lees(printer, "OutputFile");
                    // Accepts an existing folder, or a path with an extension whose parent folder
                    // exists. For example, C:\out\doc.pdf passes when C:\out exists.
                    bool uitvoer_ok = uitvoer != "" && (Directory.Exists(uitvoer) || (Path.HasExtension(uitvoer) && Directory.Exists(Path.GetDirectoryName(uitvoer))));
                    if (!uitvoer_ok)
                    {
                        // The fallback ends in a separator, presumably so the value reads as a
                        // folder rather than a file name.
                        uitvoer = Path.Combine(localApp, "temp") + Path.DirectorySeparatorChar;
                        Directory.CreateDirectory(uitvoer);
                        Zet(printer, "OutputFile", uitvoer, log, true);
                    }
                }

                // De pstill-parameters
                string praktischemap = PstillMap();
                Directory.CreateDirectory(praktischemap);
                string praktischstandaard = Path.Combine(praktischemap, "pstillsettings.txt");

                string actief;
                using (RegistryKey pstill = Registry.CurrentUser.CreateSubKey(PSTILL))
                {
                    actief = Lees(pstill, "AtOptions");
                    // A path inside the parameter folder is accepted once it exists. The prefix
                    // includes the separator, so a sibling folder such as pstill2 does not count
                    // as inside. Any other path must also open read-write.
                    bool actief_ok = actief != "" && File.Exists(actief) && (actief.StartsWith(praktischemap + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Schrijfbaar(actief));
                    if (!actief_ok)
                    {
                        // Het actieve bestand ontbreekt of is niet te beschrijven: verhuizen naar de praktische map.
                        Zet(pstill, "AtOptions", praktischstandaard, log, true);
                        actief = praktischstandaard;
                    }
                }

                // Each pair holds a file name and its default content.
                string[][] profielen = { new[] { "pstill-low.txt", PSTILL_LAAG }, new[] { "pstill-medium.txt", PSTILL_MEDIUM }, new[] { "pstill-high.txt", PSTILL_HOOG } };
                foreach (string[] p in profielen)
                {
                    string pad = Path.Combine(praktischemap, p[0]);
                    Bestand(pad, p[1], log);
                    string[] regels = File.ReadAllLines(pad, Encoding.Default);
                    // The first Rechtzetten call logs what would change. The rewrite then repeats
                    // it with a null log, so each fix is recorded only once.
                    if (regels.Length > 0 && regels[0].Trim() != "" && Rechtzetten(regels[0], p[0], log) != regels[0])
                    {
                        regels[0] = Rechtzetten(regels[0], p[0], null);
                        SchrijfPstill(pad, regels);
                    }
                }

                // Het actieve bestand: als er geen is, de standaardparameters neerzetten; anders het temp-pad rechtzetten.
                if (!File.Exists(actief))
                {
                    // A new active file gets the standard line with the real temp folder filled
                    // in.
                    SchrijfPstill(actief, new string[] { PSTILL_STANDAARD.Replace("%temp%", temp) });
                    log.AppendLine("pstill-parameters aangemaakt: " + actief);
                }
                else
                {
                    string[] regels = File.ReadAllLines(actief, Encoding.Default);
                    string regel_origineel = regels.Length > 0 ? regels[0] : "";
                    // Replacing the placeholder first means a file that still contains %temp%
                    // compares equal to the resolved folder and is then written back with the real
                    // path.
                    string regel = regel_origineel.Replace("%temp%", temp);
                    string oud_temp = "";
                    if (regel.Trim() == "")
                    {
                        regel = PSTILL_STANDAARD.Replace("%temp%", temp);
                    }
                    else
                    {
                        // Matches -T followed by a quoted or unquoted token, plus the whitespace
                        // after it.
                        System.Text.RegularExpressions.MatchCollection tps = System.Text.RegularExpressions.Regex.Matches(regel, "-T\\s+(\"[^\"]*\"|\\S+)\\s*");
                        // The old path is read only when exactly one -T is present. With zero or
                        // several, oud_temp stays empty and the line is rebuilt.
                        if (tps.Count == 1) oud_temp = tps[0].Groups[1].Value.Trim('"').TrimEnd('\\');
                        // Alleen een afwijkend of dubbel temp-pad wordt vervangen; de rest van de regel blijft staan.
                        bool temp_ok = tps.Count == 1 && string.Equals(oud_temp, temp, StringComparison.OrdinalIgnoreCase);
                        if (!temp_ok)
                        {
                            // Removes every -T, then inserts one before "-o ", or appends it if
                            // there is no -o. Example: -s -T "C:\Old" -o "%1%" becomes -s -T
                            // "<temp>" -o "%1%".
                            regel = System.Text.RegularExpressions.Regex.Replace(regel, "-T\\s+(\"[^\"]*\"|\\S+)\\s*", "").Trim();
                            int kop = regel.IndexOf("-o ", StringComparison.Ordinal);
                            string stuk = "-T \"" + temp + "\" ";
                            regel = kop >= 0 ? regel.Substring(0, kop) + stuk + regel.Substring(kop) : regel + " " + stuk.Trim();
                        }
                    }
                    // Also adds -s and drops -M extraSave, logging each under the file name.
                    regel = Rechtzetten(regel, Path.GetFileName(actief), log);
                    // Writes only when the line differs from what was read, so a second run
                    // changes nothing.
                    if (regel != regel_origineel)
                    {
                        // An empty file has no first line to replace, so a one-line array is built
                        // instead.
                        if (regels.Length == 0) regels = new string[] { regel }; else regels[0] = regel;
                        SchrijfPstill(actief, regels);
                        // Logs the temp change only when the path actually differed. Option fixes
                        // have already been logged by Rechtzetten.
                        if (!string.Equals(oud_temp, temp, StringComparison.OrdinalIgnoreCase)) log.AppendLine("pstill temp-pad rechtgezet: " + (oud_temp == "" ? "(geen)" : oud_temp) + " -> " + temp);
                    }
                }
            }
            catch (Exception exc) { log.AppendLine("fout bij controleren: " + exc.Message); }

            // Exceptions from the steps above end up in the log as a "fout" line, so callers
            // receive them as text rather than as a throw.
            if (log.Length > 0) Schrijf(log.ToString());
            return log.ToString();
        }

        // Is de tempmap een genummerde sessiemap direct onder LOCALAPPDATA\Temp, dan wordt LOCALAPPDATA\Temp zelf gebruikt.
        // Geeft het tempdeel terug zonder het tijdelijke onderdeel van het sessiepad.
        public static string ZonderSessiemap(string temp, string lokaal)
        {
            // A null temp path comes back as "" rather than null.
            if (string.IsNullOrEmpty(temp) || string.IsNullOrEmpty(lokaal)) return temp ?? "";
            string gedeeld = Path.Combine(lokaal, "Temp");
            string ouder = Path.GetDirectoryName(temp.TrimEnd('\\')) ?? "";
            if (string.Equals(ouder.TrimEnd('\\'), gedeeld.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) && System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(temp.TrimEnd('\\')), "^[0-9]+$")) return gedeeld;
            return temp;
        }

        // Wacht tot het bestand bestaat en vrij is, dus klaar met schrijven.
        public static bool WachtOpPdf(string pad, int seconden = 60)
        {
            // Polls every 250 ms against the wall clock. If seconden is zero or negative, the loop
            // never runs and the result is false.
            DateTime eind = DateTime.Now.AddSeconds(seconden);
            while (DateTime.Now < eind)
            {
                try
                {
                    // FileShare.None makes the open fail while another handle still has the file
                    // open. IO and access errors just mean another try on the next round.
                    if (File.Exists(pad)) { using (FileStream fs = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.None)) { return true; } }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                Thread.Sleep(250);
            }
            return false;
        }

        // Voegt de parameter -s toe als die ontbreekt.
        public static string StandaardfontsOpnemen(string regel)
        {
            // Leaves null, empty and lines that already contain -s as a standalone token
            // unchanged.
            if (string.IsNullOrEmpty(regel) || System.Text.RegularExpressions.Regex.IsMatch(regel, @"(^|\s)-s(\s|$)")) return regel;
            // Voor het temp-pad, of anders voor de uitvoer, -s invoegen.
            Match waarna = System.Text.RegularExpressions.Regex.Match(regel, @"(^|\s)-T\s");
            if (!waarna.Success) waarna = System.Text.RegularExpressions.Regex.Match(regel, @"(^|\s)-o\s");
            if (!waarna.Success) return regel.TrimEnd() + " -s";
            // Skips the leading whitespace group so that -s lands directly before the option.
            // Example: -a 3 -T x -o y becomes -a 3 -s -T x -o y.
            int voor = waarna.Index + waarna.Groups[1].Length;
            return regel.Substring(0, voor) + "-s " + regel.Substring(voor);
        }

        // Haalt de optie -M extraSave uit de regel.
        public static string ExtraSaveWeg(string regel)
        {
            if (string.IsNullOrEmpty(regel)) return regel;
            // Quotes around extraSave are optional and the match ignores case. The whitespace
            // before the option is removed with it.
            string zonder = System.Text.RegularExpressions.Regex.Replace(regel, @"(^|\s)-M\s+""?extraSave""?(?=\s|$)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // When the option was at the very start, the space that followed it is left at the
            // front, so the result is trimmed only when something was removed.
            return zonder == regel ? regel : zonder.TrimStart();
        }

        /// <summary>
        /// Adds -s first, then removes extraSave. A null log suppresses the messages but returns
        /// the same result.
        /// </summary>
        private static string Rechtzetten(string regel, string naam, StringBuilder log)
        {
            string mth = StandaardfontsOpnemen(regel);
            if (mth != regel && log != null) log.AppendLine("standaardfonts opnemen (-s): " + naam);
            string zonder = ExtraSaveWeg(mth);
            if (zonder != mth && log != null) log.AppendLine("extraSave weggehaald: " + naam);
            return zonder;
        }

        // De koppeling werkt als het programma uit EXE bestaat en de installatiemap het aankoppelprogramma bevat.
        public static bool KoppelingWerkt(RegistryKey k)
        {
            // The EXE program and the folder's evriza_toolbar.exe are checked separately, so EXE
            // may point to a different program.
            string exe = ExeUit(Lees(k, "EXE"));
            string map = Lees(k, "InstallPath");
            return exe != "" && File.Exists(exe) && map != "" && File.Exists(Path.Combine(map, "evriza_toolbar.exe"));
        }

        private static string ExeUit(string exeWaarde)
        {
            // Het pad tussen aanhalingstekens, of anders alles tot en met .exe.
            Match deel = Regex.Match(exeWaarde ?? "", "^\\s*\"([^\"]+)\"");
            if (deel.Success) return deel.Groups[1].Value;

            int i = (exeWaarde ?? "").IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // Otherwise the value is cut after the first .exe, ignoring case. For example,
            // C:\a\b.exe %1 gives C:\a\b.exe. Without .exe the result is empty.
            return i < 0 ? "" : exeWaarde.Substring(0, i + 4).Trim();
        }

        // Geeft aan of het bestand voor lezen en schrijven te openen is.
        private static bool Schrijfbaar(string pad)
        {
            // Any failure, whether the file is missing, locked or denied, counts as not writable.
            try { using (new FileStream(pad, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) { } return true; }
            catch (Exception) { return false; }
        }


        // Schrijft via een tijdelijk bestand en zet dat daarna op zijn plaats.
        private static void SchrijfPstill(string pad, string[] regels)
        {
            // Writes the new content to a .nieuw file beside the target first. An existing target
            // is swapped with File.Replace, and a new one is created with Move. The same
            // Encoding.Default is used for reading.
            string tijdelijk = pad + ".nieuw";
            File.WriteAllLines(tijdelijk, regels, Encoding.Default);
            if (File.Exists(pad)) File.Replace(tijdelijk, pad, null);
            else File.Move(tijdelijk, pad);
        }

        private static string Lees(RegistryKey k, string naam)
        {
            object w = k.GetValue(naam);
            // A missing value reads as "". Values that are not strings are read through ToString.
            return w == null ? "" : w.ToString();
        }

        private static void Zet(RegistryKey k, string naam, string waarde, StringBuilder log, bool altijd)
        {
            string huidig = Lees(k, naam);
            // Unchanged values are skipped. When altijd is false, only empty values are filled.
            // Each write logs the old and new value.
            if (huidig == waarde || (!altijd && huidig != "")) return;
            k.SetValue(naam, waarde);
            log.AppendLine(naam + ": \"" + huidig + "\" -> \"" + waarde + "\"");
        }

        private static void Bestand(string pad, string inhoud, StringBuilder log)
        {
            // Never overwrites an existing file.
            if (File.Exists(pad)) return;
            File.WriteAllText(pad, inhoud + Environment.NewLine, Encoding.Default);
            log.AppendLine("aangemaakt: " + Path.GetFileName(pad));
        }

        private static void Schrijf(string tekst)
        {
            // Best effort
            try
            {
                string map = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");
                Directory.CreateDirectory(map);
                string logbestand = Path.Combine(map, "printerfix.log");
                // Deleting the file once it is larger than 204800 bytes starts a fresh log rather
                // than letting it grow.
                if (File.Exists(logbestand) && new FileInfo(logbestand).Length > 204800L) File.Delete(logbestand);
                // Each entry begins with a timestamp and the app domain name, followed by the
                // collected lines.
                File.AppendAllText(logbestand, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + AppDomain.CurrentDomain.FriendlyName + Environment.NewLine + tekst + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
