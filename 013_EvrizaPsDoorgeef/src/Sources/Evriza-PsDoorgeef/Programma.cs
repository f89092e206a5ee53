using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JalnoRex
{
    /// <summary>
    /// Doorgeef vóór PStill.
    /// Krijgt exact dezelfde regel als PStill zou krijgen, bewaart eerst de
    /// PostScript en geeft daarna alles onveranderd door aan PStill.
    ///
    /// De toestemming om te bewaren staat in het register.
    /// </summary>
    static class Program
    {
        const string PRINTER = @"Software\Evriza PDF Creator (Printer)";

        /// <summary>
        /// Waarde in HKCU. De inhoud is een vervaldatum in de cultuur-
        /// onafhankelijke notatie "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        public const string WAARDE = "PostScriptBewarenTot";

        /// <summary>
        /// Hoeveel kopieën er maximaal blijven staan.
        /// </summary>
        const int MAX_BESTANDEN = 10;

        /// <summary>
        /// Voorvoegsel van de tijdelijke mappen.
        /// </summary>
        const string TEMP_VOORVOEGSEL = "evriza-pstill-";

        static int Main()
        {
            string pstill = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                         "evriza_pstill.exe");

            // CommandLine bevat de volledige opdrachtregel, de programmanaam
            // inbegrepen; die naam gaat eraf voordat alles naar PStill gaat.
            string argumenten = ZonderEigenNaam(Environment.CommandLine);
            string map = BewaarMap();

            try
            {
                // Cleanup and saving each have their own catch, so neither can stop the hand-off
                // to PStill.
                Opruimen(map);
            }
            catch (Exception) { /* nooit de afdruk blokkeren */ }

            if (BewarenAan())
            {
                try
                {
                    Bewaar(map);
                }
                catch (Exception ex)
                {
                    Log(map, "bewaren mislukt: " + ex.Message);
                }
            }

            string tempmap = null;
            try
            {
                argumenten = EigenTempmap(argumenten, out tempmap);
            }
            catch (Exception ex)
            {
                // Zonder eigen map werkt het afdrukken gewoon door.
                Log(map, "eigen tempmap mislukt, gedeelde gebruikt: " + ex.Message);
                // The arguments are still the old ones because the assignment never happened. Null
                // keeps PStill on the shared TEMP and keeps the finally block from deleting
                // anything. A folder that was already created is removed by a later run's one-day
                // cleanup.
                tempmap = null;
            }

            // Alles wat PStill aan argumenten heeft meegekregen, wordt onveranderd
            // doorgegeven; UseShellExecute=false zodat de omgevingsvariabelen
            // kunnen worden gezet.
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(pstill, argumenten)
                {
                    UseShellExecute = false,
                };
                if (tempmap != null)
                {
                    // Een eigen TEMP-map: de tijdelijke bestanden van PStill
                    // komen hierin en worden na afloop zeker opgeruimd.
                    info.EnvironmentVariables["TEMP"] = tempmap;
                    info.EnvironmentVariables["TMP"] = tempmap;
                }

                // The caller gets PStill's own exit code. It is 1 only when PStill cannot be
                // started.
                using (Process p = Process.Start(info))
                {
                    // ExitCode throws until the process has exited.
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // PStill ontbreekt of is niet te starten.
                Log(map, "PStill starten mislukt (" + pstill + "): " + ex.Message);
                return 1;
            }
            finally
            {
                // The finally block runs after the exit code has been taken, so the recursive
                // delete never affects PStill's result.
                if (tempmap != null)
                {
                    try { Directory.Delete(tempmap, true); }
                    catch (Exception) { /* niet belangrijk voor het afdrukresultaat */ }
                }
            }
        }

        /// <summary>
        /// Maakt een eigen tijdelijke map aan, schrijft daarin een kopie van het
        /// @-optiebestand met de -T naar die map, en laat de argumenten naar die
        /// kopie verwijzen.
        /// </summary>
        private static string EigenTempmap(string argumenten, out string tempmap)
        {
            tempmap = null;
            string optiesverwijzing = Environment.GetCommandLineArgs().Skip(1)
                .FirstOrDefault(a => a.StartsWith("@") && a.Length > 1);
            if (optiesverwijzing == null)
            {
                // Geen optiebestand: alles werkt zoals tot nu toe.
                return argumenten;
            }

            string origineel = optiesverwijzing.Substring(1);
            // The replacement works on the raw command-line text, so the @-argument must occur
            // there verbatim (ordinal); otherwise the arguments stay as they are.
            if (!File.Exists(origineel) || argumenten.IndexOf(optiesverwijzing, StringComparison.Ordinal) < 0)
            {
                return argumenten;
            }

            // Het bestand wordt gelezen met de standaardcodepagina.
            string inhoud = File.ReadAllText(origineel, System.Text.Encoding.Default);
            System.Text.RegularExpressions.Match optie = System.Text.RegularExpressions.Regex.Match(
                inhoud, "(^|\\s)-T\\s+(\"[^\"]*\"|\\S+)");
            string hoofdmap = optie.Success ? optie.Groups[2].Value.Trim('"') : "";
            if (hoofdmap == "" || !Directory.Exists(hoofdmap))
            {
                hoofdmap = Path.GetTempPath();
            }

            // Eerst oude eigen mappen opruimen.
            Opruimen(hoofdmap, TimeSpan.FromDays(1));

            // Process id plus 8 hex characters of a GUID, e.g. "evriza-pstill-4312-1a2b3c4d", so
            // parallel print jobs never share a folder.
            string naam = TEMP_VOORVOEGSEL + Process.GetCurrentProcess().Id
                        + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string doorgeefmap = Path.Combine(hoofdmap, naam);
            Directory.CreateDirectory(doorgeefmap);
            tempmap = doorgeefmap;

            string nieuweTIn = "-T \"" + doorgeefmap + "\"";
            if (optie.Success)
            {
                // De bestaande -T vervangen.
                inhoud = inhoud.Substring(0, optie.Index) + optie.Groups[1].Value
                       + nieuweTIn + inhoud.Substring(optie.Index + optie.Length);
            }
            else
            {
                // De -T vóór de uitvoeroptie "-o" invoegen, of anders vooraan.
                int uitvoer = System.Text.RegularExpressions.Regex.Match(inhoud, "(^|\\s)-o\\s").Index;
                // Regex.Match returns an unsuccessful match with Index 0 when there is no "-o", so
                // both "no -o" and "-o at the very start" put the -T in front. Otherwise the -T
                // goes just before the whitespace that precedes -o.
                inhoud = uitvoer > 0 ? inhoud.Substring(0, uitvoer) + " " + nieuweTIn + inhoud.Substring(uitvoer)
                       : nieuweTIn + " " + inhoud;
            }

            string kopie = Path.Combine(doorgeefmap, "pstill-opties.txt");
            File.WriteAllText(kopie, inhoud, System.Text.Encoding.Default);

            int plek = argumenten.IndexOf(optiesverwijzing, StringComparison.Ordinal);
            // When the reference was already quoted, its closing quote is still in the remaining
            // text, so only the opening quote must not be added twice.
            bool alGeciteerd = plek > 0 && argumenten[plek - 1] == '"';
            string nieuweVerwijzing = alGeciteerd ? "@" + kopie : "\"@" + kopie + "\"";
            return argumenten.Substring(0, plek) + nieuweVerwijzing
                 + argumenten.Substring(plek + optiesverwijzing.Length);
        }

        private static void Opruimen(string basis, TimeSpan leeftijd)
        {
            try
            {
                foreach (DirectoryInfo sub in new DirectoryInfo(basis).GetDirectories(
                    TEMP_VOORVOEGSEL + "*"))
                {
                    if (DateTime.Now - sub.CreationTime > leeftijd)
                    {
                        try { sub.Delete(true); }
                        catch (Exception) { /* in gebruik, opnieuw geprobeerd */ }
                    }
                }
            }
            catch (Exception) { /* nooit de afdruk blokkeren */ }
        }

        /// <summary>
        /// Verwijdert de eerste term (de programmanaam) uit de opdrachtregel.
        /// </summary>
        private static string ZonderEigenNaam(string regel)
        {
            regel = regel ?? "";
            int einde;
            // A quoted program name ends at the closing quote, which may contain spaces. Otherwise
            // it ends at the first space. "\"C:\\a b\\x.exe\" -o y" gives "-o y".
            if (regel.StartsWith("\""))
            {
                einde = regel.IndexOf('"', 1);
                einde = einde < 0 ? regel.Length : einde + 1;
            }
            else
            {
                einde = regel.IndexOf(' ');
                if (einde < 0)
                {
                    einde = regel.Length;
                }
            }
            return regel.Substring(einde).TrimStart();
        }

        public static string BewaarMap()
        {
            // Altijd onder %LOCALAPPDATA%.
            return Path.Combine(Environment.GetFolderPath(
                       Environment.SpecialFolder.LocalApplicationData),
                       "Evriza", "PostScript");
        }

        /// <summary>
        /// Waar zolang de vervaldatum in het register nog niet verstreken is.
        /// </summary>
        private static bool BewarenAan()
        {
            try
            {
                using (RegistryKey sleutel = Registry.CurrentUser.OpenSubKey(PRINTER, false))
                {
                    string vervaldatum = sleutel?.GetValue(WAARDE) as string;
                    if (string.IsNullOrEmpty(vervaldatum))
                    {
                        return false;
                    }
                    DateTime geldigTot;
                    // First the exact invariant format, then any invariant notation, then the
                    // current culture. An unparsable value means nothing is saved.
                    if (!DateTime.TryParseExact(vervaldatum, "yyyy-MM-dd HH:mm:ss",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out geldigTot)
                        && !DateTime.TryParse(vervaldatum, CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out geldigTot)
                        && !DateTime.TryParse(vervaldatum, out geldigTot))
                    {
                        return false;
                    }
                    // Local time on both sides. At the stored moment itself saving is already off.
                    return DateTime.Now < geldigTot;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Bewaar(string map)
        {
            // De PostScript is het laatste bestaande argument dat geen
            // @-optiebestand en geen .pdf is.
            string bron = Environment.GetCommandLineArgs().Skip(1)
                    .Reverse()
                    .FirstOrDefault(a => !a.StartsWith("@")
                                        && !a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                                        && File.Exists(a));
            if (bron == null)
            {
                Log(map, "geen invoerbestand gevonden in: " + ZonderEigenNaam(Environment.CommandLine));
                return;
            }

            Directory.CreateDirectory(map);
            string doel = Path.Combine(map,
                                       DateTime.Now.ToString("yyyyMMdd-HHmmss-fff",
                                                             CultureInfo.InvariantCulture) + ".ps");
            // Shared read, write and delete access so that another process holding the input open
            // is not blocked by this copy.
            using (FileStream invoer = new FileStream(bron, FileMode.Open, FileAccess.Read,
                                                      FileShare.ReadWrite | FileShare.Delete))
            using (FileStream uitvoer = new FileStream(doel, FileMode.CreateNew, FileAccess.Write))
            {
                invoer.CopyTo(uitvoer);
            }
            Log(map, "bewaard: " + Path.GetFileName(doel)
                     + " (" + new FileInfo(doel).Length + " bytes)");

            // Runs after the copy so the new file counts toward the limit of ten.
            Opruimen(map);
        }

        private static void Opruimen(string map)
        {
            if (!Directory.Exists(map))
            {
                return;
            }
            // Nieuwste bestanden eerst; alles voorbij MAX_BESTANDEN of ouder dan
            // MAX_LEEFTIJD wordt verwijderd.
            foreach (FileInfo oud in new DirectoryInfo(map).GetFiles("*.ps")
                                        .OrderByDescending(f => f.LastWriteTime)
                                        .Where((f, i) => i >= MAX_BESTANDEN
                                                         || DateTime.Now - f.LastWriteTime > MAX_LEEFTIJD)
                                        .ToList())
            {
                try { oud.Delete(); }
                catch (Exception) { /* in gebruik, later opnieuw */ }
            }
        }

        private static readonly TimeSpan MAX_LEEFTIJD = new TimeSpan(7, 0, 0, 0);

        private static void Log(string map, string regel)
        {
            try
            {
                Directory.CreateDirectory(map);
                File.AppendAllText(Path.Combine(map, "postscript.log"),
                                   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                                                         CultureInfo.InvariantCulture)
                                   + " " + regel + Environment.NewLine);
            }
            catch (Exception) { /* nooit de afdruk blokkeren */ }
        }
    }
}
