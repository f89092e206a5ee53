using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ObneVio;

namespace BeldeTix
{
    /// <summary>Uitkomst van één verwerking.</summary>
    public class ProcessResult
    {
        public string InputFile = "";
        public string OutputFile = ""; //leeg bij een fout
        public string Arguments = "";
        public string Meldingen = "";
        public int ExitCode;
        public string Error; //null bij een goede uitkomst

        /// <summary>
        /// Both are needed. A run that reports no error but left no output file still counts as
        /// failed.
        /// </summary>
        public bool Ok { get { return Error == null && !string.IsNullOrEmpty(OutputFile); } }
    }

    /// <summary>
    /// Laat Evriza.exe, dat in dezelfde map staat, een bestand verwerken.
    ///   Evriza.exe "&lt;bestand&gt;" /f /A+ /dmro=d /Setid="..." /SignSetid="..." [scanoptie]
    /// Het gemaakte bestand staat daarna in Run/LastCreatedFile.
    /// </summary>
    public static class SignProcessor
    {
        /// <summary>
        /// This is taken from the application's base directory, not the working directory, so it is
        /// found however the program is started.
        /// </summary>
        public static string ExePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evriza.exe"); }
        }

        /// <summary>
        /// This returns false only when the exe is missing or the check throws. reden then holds
        /// text for the user; otherwise it is null.
        /// </summary>
        public static bool Available(out string reden)
        {
            reden = null;
            try
            {
                if (!File.Exists(ExePath))
                {
                    reden = string.Format(Lang.T("sig_proc_noexe", "Het verwerkingsprogramma Evriza.exe staat niet in deze map:\n{0}\n\nStart dit scherm vanuit de geïnstalleerde Evriza-map."), AppDomain.CurrentDomain.BaseDirectory);
                    return false;
                }
            }
            catch (System.Exception ex) { reden = ex.Message; return false; }
            return true;
        }

        /// <param name="signSet">Handtekenset. Leeg laat /SignSetid weg.</param>
        /// <param name="letterheadSet">Briefpapierset. Leeg geeft /A- en laat /Setid weg.</param>
        /// <param name="scanOptie">Wordt achteraan aan de opdracht toegevoegd.</param>
        public static ProcessResult Run(string file, string signSet, string letterheadSet, string scanOptie)
        {
            ProcessResult r = new ProcessResult();
            r.InputFile = file ?? "";

            string reden;
            if (!Available(out reden)) { r.Error = reden; return r; }
            try { if (!File.Exists(file)) { r.Error = Lang.T("sig_scan_nofile", "Bestand niet gevonden."); return r; } }
            catch { r.Error = Lang.T("sig_scan_nofile", "Bestand niet gevonden."); return r; }

            // Errors in the ini calls are swallowed so the run still goes ahead. A failed read
            // later shows up as no output.
            try { ObneVio.FB.IniFile(null); } catch { }

            // een oude uitkomst mag niet blijven staan als deze stilletjes mislukt
            try { ObneVio.FB.winivar("Run", "LastCreatedFile", ""); } catch { }

            // Without a letterhead set, /A- is passed and /Setid is left out. Without a sign set,
            // only /SignSetid is left out.
            string ep = string.IsNullOrEmpty(letterheadSet) ? " /A- " : " /A+ ";
            // Double quotes are removed so a set name cannot close its quoted argument early.
            string briefpapier = string.IsNullOrEmpty(letterheadSet) ? "" :
                " /Setid=\"" + letterheadSet.Replace("\"", "") + "\" ";
            string handtekeningen = string.IsNullOrEmpty(signSet) ? "" :
                " /SignSetid=\"" + signSet.Replace("\"", "") + "\" ";

            // Example: file a.pdf with no sets and no scan option gives "a.pdf" /f /A- /dmro=d
            // plus a trailing space. A null scanOptie adds nothing.
            r.Arguments = "\"" + file + "\" /f" + ep + "/dmro=d " + briefpapier + handtekeningen + scanOptie;

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = ExePath;
                psi.Arguments = r.Arguments;
                // Shell execute must be off for CreateNoWindow to take effect.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    // This blocks the calling thread until Evriza.exe ends, with no timeout.
                    p.WaitForExit();
                    r.ExitCode = p.ExitCode;
                    r.Meldingen = ObneVio.Verwerkermeldingen.Lees(p.Id);
                }
            }
            catch (System.Exception ex) { r.Error = string.Format(Lang.T("sig_proc_startfail", "Het verwerkingsprogramma kon niet worden gestart:\n{0}"), ex.Message); return r; }

            try { r.OutputFile = ObneVio.FB.linivar("Run", "LastCreatedFile", ""); }
            catch { r.OutputFile = ""; }

            // Only a missing output counts as failure here. A non-zero exit code on its own does
            // not.
            if (string.IsNullOrEmpty(r.OutputFile))
            {
                // De exe laat zelf geen melding zien, dus hier de afsluitcode en de opdracht.
                r.Error = string.Format(Lang.T("sig_proc_nooutput", "Het verwerkingsprogramma heeft geen bestand opgeleverd (afsluitcode {0}).\n\nMeestal is de Evriza-installatie onvolledig of is de licentie niet actief.\n\nOpdracht: {1}"),
                    r.ExitCode, r.Arguments);
                return r;
            }
            // If the existence check itself throws, the result stays a success.
            try { if (!File.Exists(r.OutputFile)) { r.Error = string.Format(Lang.T("sig_proc_gone", "Het verwerkte bestand is niet te vinden:\n{0}"), r.OutputFile); r.OutputFile = ""; } }
            catch { /* niet te controleren */ }
            return r;
        }

        /// <summary>
        /// Files run one after another in the given order, and one failure does not stop the rest.
        /// voortgang gets a count starting at 1 before each file.
        /// </summary>
        public static List<ProcessResult> RunAll(IEnumerable<string> files, string signSet,
            string letterheadSet, string scanOptie, Action<int, string> voortgang)
        {
            List<ProcessResult> alles = new List<ProcessResult>();
            int n = 0;
            foreach (string f in files)
            {
                if (voortgang != null) voortgang(++n, f);
                alles.Add(Run(f, signSet, letterheadSet, scanOptie));
            }
            return alles;
        }

        /// <summary>Alle pdf-bestanden uit de map, alfabetisch, inclusief submappen als dat gekozen wordt.</summary>
        public static List<string> PdfsInFolder(string dir, bool metSubmappen)
        {
            List<string> alles = new List<string>();
            try
            {
                // A missing folder or any error while searching gives an empty list. One
                // unreadable subfolder discards the whole result.
                if (!Directory.Exists(dir)) return alles;
                alles.AddRange(Directory.GetFiles(dir, "*.pdf",
                    metSubmappen ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
            }
            catch { /* leeg lijstje, de gebruiker ziet zelf dat er niets is */ }
            alles.Sort(StringComparer.CurrentCultureIgnoreCase);
            return alles;
        }
    }
}
