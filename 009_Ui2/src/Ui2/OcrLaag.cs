/*
 * Finds the tesseract program on PATH once, caches its path and a language list in static fields,
 * and uses them to run text recognition. Beschikbaar and Herken both call Zoek first. Herken asks
 * for TSV output, keeps the word rows and converts their pixel boxes to points at 72/dpi. Voer
 * runs the program with its output redirected and a 60-second limit, and throws on a timeout or a
 * non-zero exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Tekstherkenning voor de onzichtbare tekstlaag van scans, met Tesseract: het programma
    /// <c>tesseract</c> op het zoekpad (op Debian het pakket tesseract-ocr) en zijn taalbestanden.
    /// </summary>
    internal static class OcrLaag
    {
        /// <summary>
        /// 60000 ms, or 60 seconds, for each call to Voer.
        /// </summary>
        private const int WACHT_MS = 60000;

        private static string _programma;
        private static string _talen;
        /// <summary>
        /// Zoek sets this before searching, so the search runs only once, even when it fails.
        /// </summary>
        private static bool _gezocht;

        /// <summary>Tesseract en minstens één taal zijn er.</summary>
        public static bool Beschikbaar()
        {
            Zoek();
            return _programma != null && !string.IsNullOrEmpty(_talen);
        }

        /// <summary>De woorden op een paginabeeld van <paramref name="dpi"/>, in punten vanaf linksboven (TSV van Tesseract: woorden met hun vak in pixels).</summary>
        public static List<OcrWoord> Herken(string beeld, int dpi)
        {
            Zoek();
            var woorden = new List<OcrWoord>();
            double schaal = 72.0 / dpi;
            // "stdout" sends the result to standard output, "tsv" selects TSV output, and -l takes
            // the languages joined with "+".
            string[] regels = Voer("\"" + beeld + "\" stdout -l " + _talen + " tsv").Split('\n');
            // Starts at 1 to skip the TSV header row.
            for (int i = 1; i < regels.Length; i++)
            {
                string[] k = regels[i].TrimEnd('\r').Split('\t');
                // In Tesseract TSV, column 0 is the level (5 means a word), columns 6 to 9 are
                // left, top, width and height in pixels, and column 11 is the text. Short rows and
                // empty words are skipped.
                if (k.Length < 12 || k[0] != "5" || k[11].Trim().Length == 0) continue;
                double y = int.Parse(k[7], CultureInfo.InvariantCulture) * schaal, h = int.Parse(k[9], CultureInfo.InvariantCulture) * schaal;
                // The font size is 90% of the box height, at least 4, and the baseline sits 20% of
                // the size above the box bottom. For example, a 40-pixel height at 300 dpi gives
                // 9.6 points, a size of 8.64, and a baseline of y + 9.6 - 1.728.
                double grootte = Math.Max(4, h * 0.9);
                woorden.Add(new OcrWoord
                {
                    Tekst = k[11].Trim(),
                    X = int.Parse(k[6], CultureInfo.InvariantCulture) * schaal,
                    Basislijn = y + h - grootte * 0.2,
                    Breedte = int.Parse(k[8], CultureInfo.InvariantCulture) * schaal,
                    Grootte = grootte,
                });
            }
            return woorden;
        }

        private static void Zoek()
        {
            if (_gezocht) return;
            _gezocht = true;
            string exe = Environment.OSVersion.Platform == PlatformID.Win32NT ? "tesseract.exe" : "tesseract";
            var plekken = new List<string>();
            foreach (string map in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (map.Length > 0) plekken.Add(Path.Combine(map.Trim('"'), exe));
            foreach (string p in plekken)
            {
                try { if (File.Exists(p)) { _programma = p; break; } }
                catch (Exception) { }
            }
            // With no program found, _talen stays null and Beschikbaar returns false.
            if (_programma == null) return;

            try
            {
                var talen = new List<string>();
                foreach (string r in Voer("--list-langs").Split('\n'))
                {
                    string taal = r.Trim();
                    // Drops lines containing a space, such as a heading, and the "osd" entry,
                    // which is not a recognition language.
                    if (taal.Length > 0 && taal.IndexOf(' ') < 0 && taal != "osd") talen.Add(taal);
                }
                var kies = new List<string>();
                // Combines all installed preferred languages in this order; if none is installed,
                // it uses the first listed language. For example, eng and deu give "eng+deu".
                foreach (string voorkeur in new[] { "nld", "eng", "deu", "fra" })
                    if (talen.Contains(voorkeur)) kies.Add(voorkeur);
                if (kies.Count == 0 && talen.Count > 0) kies.Add(talen[0]);
                _talen = string.Join("+", kies);
            }
            catch (Exception ex)
            {
                Ui2Log.Fout("tesseract --list-langs", ex);
                // If listing the languages fails, _talen is null and Beschikbaar reports false.
                _talen = null;
            }
        }

        private static string Voer(string argumenten)
        {
            var info = new ProcessStartInfo(_programma, argumenten)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process p = Process.Start(info))
            {
                var fout = new StringBuilder();
                // Standard error arrives on another thread, so the buffer is locked while
                // appending.
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (fout) fout.AppendLine(e.Data); };
                p.BeginErrorReadLine();
                // Standard output is read concurrently so a full pipe cannot stall the process
                // before it exits.
                var lezen = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(WACHT_MS))
                {
                    try { p.Kill(); } catch (Exception) { }
                    throw new TimeoutException("tesseract " + argumenten);
                }
                // This wait has no timeout, so the asynchronous error reading is finished before
                // the exit code and error text are used.
                p.WaitForExit();
                string uit = lezen.Result;
                // A non-zero exit code raises an IOException carrying the collected error output.
                if (p.ExitCode != 0) throw new IOException("tesseract: " + fout.ToString().Trim());
                return uit;
            }
        }
    }
}
