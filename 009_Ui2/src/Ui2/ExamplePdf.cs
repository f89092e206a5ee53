/*
 * Builds a practice PDF in a fixed subfolder of the given temp folder, and recognises paths that
 * lie in a folder of that name. Create first finds one of up to 20 file names it can free by
 * deleting the old file. It then draws the page on a new document in the shared PDF library and
 * saves it. Its finally block removes that document and restores the origin and the previously
 * selected document, so the library is left as the caller had it.
 */
using System;
using System.IO;
using ObneVio;

namespace PDFixer
{
    /// <summary>
    /// Het oefenbestand van het startscherm: een A4 met tekst, een invulveld en een lijn voor de handtekening, gemaakt
    /// met de PDF-engine in een eigen map (PDFixer-voorbeeld) onder de tijdelijke map. Een voorbeeld komt niet in de
    /// recente bestanden en wordt alleen als nieuw bestand opgeslagen.
    /// </summary>
    internal static class ExamplePdf
    {
        private const string Map = "PDFixer-voorbeeld";

        public static bool IsExamplePath(string pad)
        {
            if (string.IsNullOrEmpty(pad)) return false;
            // Compares only the name of the immediate parent folder, ignoring case. A path whose
            // handling throws, for example an invalid path, counts as not an example.
            try { return string.Equals(Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(pad))), Map, StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        /// <summary>Maakt het oefenbestand en geeft het pad, of null als het niet lukte.</summary>
        public static string Create(TalbeNia.PDFLibrary pdf, string tempMap)
        {
            if (pdf == null || string.IsNullOrEmpty(tempMap)) return null;
            string map = Path.Combine(tempMap, Map);
            Directory.CreateDirectory(map);
            string naam = Ui2.TekstFlyout.Vertaal("ui2_example_file", "Oefenbestand");
            string pad = null;
            // Tries "Oefenbestand.pdf", then "Oefenbestand (2).pdf" and so on up to (20). An
            // existing file is deleted so it can be reused; if the delete fails, the next name is
            // tried.
            for (int i = 1; i <= 20 && pad == null; i++)
            {
                string p = Path.Combine(map, naam + (i == 1 ? "" : " (" + i + ")") + ".pdf");
                try { if (File.Exists(p)) File.Delete(p); pad = p; }
                catch (Exception) { } // nog open in een ander tabblad
            }
            // Returns null when none of the 20 names could be freed.
            if (pad == null) return null;

            // Saves the selection and origin that the drawing below changes on the shared library.
            // A doc of 0 tells the finally block that no document was created.
            int vorige = pdf.SelectedDocument(), oorsprong = pdf.GetOrigin(), doc = 0;
            try
            {
                doc = pdf.NewDocument();
                pdf.SetPageSize("A4");
                pdf.SetOrigin(1);
                pdf.SetMeasurementUnits(0);
                int vet = pdf.AddStandardFont(5), gewoon = pdf.AddStandardFont(4);

                pdf.SelectFont(vet);
                pdf.SetTextSize(22);
                pdf.SetTextColor(0, 0.4, 0.72);
                pdf.DrawText(60, 90, Ui2.TekstFlyout.Vertaal("ui2_example_title", "Oefenbestand PDFixer"));

                pdf.SelectFont(gewoon);
                pdf.SetTextSize(11);
                pdf.SetTextColor(0.13, 0.15, 0.16);
                string[] regels =
                {
                    Ui2.TekstFlyout.Vertaal("ui2_example_l1", "Dit bestand is om mee te oefenen; je eigen bestanden blijven ongemoeid."),
                    "",
                    Ui2.TekstFlyout.Vertaal("ui2_example_l2", "- Klik op een stuk tekst om het te wijzigen."),
                    Ui2.TekstFlyout.Vertaal("ui2_example_l3", "- Vul je naam in het veld hieronder in."),
                    Ui2.TekstFlyout.Vertaal("ui2_example_l4", "- Zet je handtekening op de lijn onderaan."),
                    Ui2.TekstFlyout.Vertaal("ui2_example_l5", "- Sla het op als nieuw bestand wanneer je klaar bent."),
                };
                double y = 130;
                // Empty entries draw nothing but still advance y by 18, which leaves a blank line:
                // the lines land at 130, 148, 166, 184, 202 and 220.
                foreach (string r in regels) { if (r.Length > 0) pdf.DrawText(60, y, r); y += 18; }

                pdf.DrawText(60, 280, Ui2.TekstFlyout.Vertaal("ui2_example_name", "Naam:"));
                int veld = pdf.NewFormField("Naam", 1);
                // Bounds are set only for a positive field id, but the outline box below is drawn
                // at the same rectangle either way.
                if (veld > 0) pdf.SetFormFieldBounds(veld, 130, 266, 260, 20);
                pdf.SetLineColor(0.42, 0.46, 0.49);
                pdf.SetLineWidth(0.8);
                pdf.DrawBox(130, 266, 260, 20, 0);

                pdf.DrawLine(60, 420, 300, 420);
                pdf.DrawText(60, 436, Ui2.TekstFlyout.Vertaal("ui2_example_sign", "Handtekening"));
                pdf.DrawLine(340, 420, 500, 420);
                pdf.DrawText(340, 436, Ui2.TekstFlyout.Vertaal("ui2_example_date", "Datum"));

                // Returns the path only when the save returns 1 and the file exists; otherwise it
                // returns null. The cleanup runs in both cases.
                return pdf.SaveToFile(pad) == 1 && File.Exists(pad) ? pad : null;
            }
            finally
            {
                try
                {
                    // The temporary document is removed so it does not stay in the library. Errors
                    // here are swallowed so they cannot replace the result or the exception.
                    if (doc != 0) pdf.RemoveDocument(doc);
                    pdf.SetOrigin(oorsprong);
                    // Reselects the earlier document unless there was none or it is the one just
                    // removed.
                    if (vorige != 0 && vorige != doc) pdf.SelectDocument(vorige);
                }
                catch (Exception) { }
            }
        }
    }
}
