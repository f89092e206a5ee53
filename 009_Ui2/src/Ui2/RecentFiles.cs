/*
 * Stores up to ten recently used paths in the RecentFiles settings section, newest first. Reading
 * skips empty entries and entries that repeat a path already seen, ignoring case; adding rewrites
 * every slot so the order stays intact and unused slots are blanked.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PDFixer
{
    /// <summary>De laatst geopende/opgeslagen PDF's (nieuwste eerst), in de ini-sectie RecentFiles als File1..File10.</summary>
    internal static class RecentFiles
    {
        private const string Sectie = "RecentFiles";
        private const int Max = 10;

        private static List<string> Alle()
        {
            var paden = new List<string>();
            for (int i = 1; i <= Max; i++)
            {
                string p = Settings.Get(Sectie, "File" + i, "");
                if (p.Length > 0 && !paden.Exists(q => string.Equals(q, p, StringComparison.OrdinalIgnoreCase))) paden.Add(p);
            }
            return paden;
        }

        /// <summary>De recente bestanden die nog bestaan.</summary>
        public static List<string> GetExisting()
        {
            return Alle().FindAll(File.Exists);
        }

        public static void Add(string pad)
        {
            if (string.IsNullOrEmpty(pad)) return;
            pad = Path.GetFullPath(pad);
            List<string> paden = Alle();
            paden.RemoveAll(q => string.Equals(q, pad, StringComparison.OrdinalIgnoreCase));
            paden.Insert(0, pad);
            // All ten keys are rewritten on each call: the new path goes to File1, the others
            // shift down, an eleventh entry drops off, and keys past the list get an empty string.
            for (int i = 1; i <= Max; i++)
                Settings.Set(Sectie, "File" + i, i <= paden.Count ? paden[i - 1] : "");
        }
    }
}
