// Stand-in for PStill (evriza_pstill.exe), the PostScript-to-PDF converter that the Evriza PDF Creator
// printer runs through Evriza-PsDoorgeef.exe (013). PStill itself can't be had. This stand-in reads the
// command line its callers build (PStill options, @option files such as the pstill*.txt lines of
// ObneVio's Printerinstellingen, whose %1%, %2% are the loose arguments of the command line, -o for the
// PDF, the PostScript last), hands the PostScript to Ghostscript (gs) and returns Ghostscript's exit code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PStill
{
    static class Program
    {
        // The PStill options that take a value.
        const string MET_WAARDE = "MmaJdRTo";

        static int Main(string[] args)
        {
            List<string> los = Ontleed(args, out _, out _);
            List<string> alles = new List<string>();
            foreach (string a in args)
            {
                if (a.StartsWith("@") && a.Length > 1)
                {
                    string inhoud = File.ReadAllText(a.Substring(1), Encoding.Default);
                    for (int n = los.Count; n >= 1; n--) inhoud = inhoud.Replace("%" + n + "%", los[n - 1]);
                    alles.AddRange(Regex.Matches(inhoud, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                        .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value));
                }
                else alles.Add(a);
            }

            string uitvoer, temp;
            string invoer = Ontleed(alles, out uitvoer, out temp).LastOrDefault(t => t != uitvoer);
            if (uitvoer == null || invoer == null || !File.Exists(invoer))
            {
                Console.Error.WriteLine("evriza_pstill: usage: [options] [@optionfile] -o <pdf> <ps>");
                return 1;
            }

            ProcessStartInfo gs = new ProcessStartInfo("gs",
                "-q -dSAFER -dBATCH -dNOPAUSE -sDEVICE=pdfwrite \"-sOutputFile=" + uitvoer + "\" \"" + invoer + "\"")
            {
                UseShellExecute = false,
            };
            if (temp != null && Directory.Exists(temp)) gs.EnvironmentVariables["TMPDIR"] = temp;
            try
            {
                using (Process p = Process.Start(gs))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("evriza_pstill: Ghostscript can't be started: " + ex.Message);
                return 1;
            }
        }

        // The loose arguments; -o and -T give the PDF and the temp folder.
        static List<string> Ontleed(IList<string> woorden, out string uitvoer, out string temp)
        {
            uitvoer = temp = null;
            List<string> los = new List<string>();
            for (int i = 0; i < woorden.Count; i++)
            {
                string w = woorden[i];
                if (w.Length == 2 && w[0] == '-' && MET_WAARDE.IndexOf(w[1]) >= 0 && i + 1 < woorden.Count)
                {
                    string waarde = woorden[++i];
                    if (w == "-o") uitvoer = waarde;
                    if (w == "-T") temp = waarde;
                }
                else if (!w.StartsWith("-") && !w.StartsWith("@")) los.Add(w);
            }
            return los;
        }
    }
}
