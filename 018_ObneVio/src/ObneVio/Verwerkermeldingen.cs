using System;
using System.Collections.Generic;
using System.IO;

namespace ObneVio
{
    /// <summary>
    /// Meldingen van de PDF-verwerker. De verwerker schrijft zijn melding naar een bestand
    /// in de lokale toepassingsmap, genoemd naar het procesnummer (dnd-melding-{pid}.txt);
    /// hier wordt die melding gelezen en getoond.
    /// </summary>
    public static class Verwerkermeldingen
    {
        private static string Pad(int procesId)
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Evriza", "Temp", "dnd-melding-" + procesId + ".txt");
        }

        /// <summary>Geeft de gemelde tekst en wist het bestand; leeg wanneer er niets is.</summary>
        public static string Lees(int procesId)
        {
            try
            {
                string pad = Pad(procesId);
                if (!File.Exists(pad)) return "";
                // The file is deleted right after reading so that each report is shown at most
                // once. If the delete fails, the catch returns "" instead of the text.
                string tekst = File.ReadAllText(pad).Trim();
                File.Delete(pad);
                return tekst;
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Toont de gemelde tekst als MessageBox, elke tekst maar één keer. De eerste regel
        /// telt niet mee bij het vergelijken.
        /// </summary>
        public static void Toon(int procesId, System.Windows.Forms.IWin32Window eigenaar)
        {
            string tekst = Lees(procesId);
            if (tekst.Length == 0) return;
            // The first line is left out of the comparison. Two reports that differ only in that
            // line count as one, for as long as the process runs, because _getoond is never
            // cleared.
            int kop = tekst.IndexOf('\n');
            string vingerafdruk = (kop >= 0 ? tekst.Substring(kop + 1) : tekst).Trim();
            // The lock guards the shared set, so that two calls with the same text cannot both
            // pass the check.
            lock (_getoond)
            {
                if (!_getoond.Add(vingerafdruk)) return;
            }
            try
            {
                System.Windows.Forms.MessageBox.Show(eigenaar, tekst, "Evriza PDF Creator",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
            catch (Exception) { }
        }
        private static readonly HashSet<string> _getoond = new HashSet<string>();
    }
}
