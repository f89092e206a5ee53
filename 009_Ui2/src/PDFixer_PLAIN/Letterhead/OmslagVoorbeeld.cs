/*
 * Collects the fixed pages a letterhead set places before and after a document and renders them
 * for preview. Bepaal sorts the set's covers and overlays into a before list and an after list of
 * files. VulBladen opens each file and adds one Blad per page, with the page size in points.
 * Render turns a single Blad into a JPEG in a temporary folder and reuses that file on later
 * calls; files that are missing or fail to load yield no pages or a null image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using RensaRio;

namespace PDFixer
{
    // Bepaalt welke vaste bladen een briefpapierset vóór en na het document zet, met hun
    // paginamaat, zodat ze vooraf getoond kunnen worden. Een bestand dat niet te laden is,
    // levert geen bladen.
    internal sealed class OmslagVoorbeeld
    {
        /// <summary>
        /// Pages are kept in display order: covers first, then overlays, in the set's order, with
        /// each file's pages from 1 upwards.
        /// </summary>
        public readonly List<Blad> Voor = new List<Blad>();
        public readonly List<Blad> Na = new List<Blad>();

        public int VoorAantal
        {
            get { return Voor.Count; }
        }

        public int NaAantal
        {
            get { return Na.Count; }
        }

        public int Totaal
        {
            get { return Voor.Count + Na.Count; }
        }

        public bool Leeg
        {
            get { return Totaal == 0; }
        }

        /// <summary>
        /// Always returns an object, which is simply empty when the library or the set is null.
        /// </summary>
        public static OmslagVoorbeeld Bepaal(DebenuPDFLibraryDLL1611.PDFLibrary dpl, LetterheadSet set)
        {
            OmslagVoorbeeld resultaat = new OmslagVoorbeeld();
            if (dpl == null || set == null)
                return resultaat;

            List<string> voorBestanden = new List<string>();
            List<string> naBestanden = new List<string>();
            try
            {
                // Covers with Function 0 go before the document and any other value goes after.
                // Overlays count only with Soort 1 (before) or Soort 2 (after).
                foreach (LetterheadCover deel in set.Covers)
                    (deel.Function == 0 ? voorBestanden : naBestanden).Add(deel.File);
                foreach (LetterheadOverlay deel in set.Overlays)
                {
                    if (deel.Soort == 1)
                        voorBestanden.Add(deel.File);
                    if (deel.Soort == 2)
                        naBestanden.Add(deel.File);
                }
            }
            catch (Exception)
            {
                return resultaat;
            }

            VulBladen(dpl, voorBestanden, resultaat.Voor);
            VulBladen(dpl, naBestanden, resultaat.Na);
            return resultaat;
        }

        private static void VulBladen(DebenuPDFLibraryDLL1611.PDFLibrary dpl, List<string> bestanden,
            List<Blad> doel)
        {
            foreach (string bestand in bestanden)
            {
                // Empty or missing paths and files that fail to load are skipped without affecting
                // the other files.
                if (string.IsNullOrEmpty(bestand) || !File.Exists(bestand))
                    continue;
                int doc = 0;
                try
                {
                    if (dpl.LoadFromFile(bestand, "") != 1)
                        continue;
                    // The loaded document's ID is kept so finally can remove it, even when a page
                    // fails partway through.
                    doc = dpl.SelectedDocument();
                    int aantal = dpl.PageCount();
                    for (int pagina = 1; pagina <= aantal; pagina++)
                    {
                        Blad blad = new Blad();
                        blad.Bestand = bestand;
                        blad.PaginaInBestand = pagina;
                        try
                        {
                            dpl.SelectPage(pagina);
                            dpl.SetMeasurementUnits(0);
                            // Units are set to points to match Blad.Maat; if this fails, Maat
                            // keeps its default of zero by zero.
                            blad.Maat = new SizeF((float)dpl.PageWidth(), (float)dpl.PageHeight());
                        }
                        catch (Exception)
                        {
                            // een mislukte maat laat het blad zonder maat — het venster stopt er niet om
                        }
                        doel.Add(blad);
                    }
                }
                catch (Exception)
                {
                    // een stuk bestand valt af, niet het hele deel
                }
                finally
                {
                    if (doc != 0)
                        try { dpl.RemoveDocument(doc); } catch { }
                }
            }
        }

        // Eén blad als JPEG in de tijdelijke map; een eenmaal gerenderd blad wordt daarna
        // uit die map gelezen in plaats van opnieuw gerenderd
        public static Image Render(DebenuPDFLibraryDLL1611.PDFLibrary dpl, Blad blad, int dpi,
            string tempdir, string dllDir)
        {
            if (blad == null || string.IsNullOrEmpty(blad.Bestand))
                return null;
            // The cache name combines the hash of the source path, the page number and the
            // resolution, so each page and dpi gets its own file. Example: page 2 at 96 dpi ends
            // in _2_96.jpg.
            string bestand = string.Format("omslag_{0:X8}_{1}_{2}.jpg", blad.Bestand.GetHashCode(),
                blad.PaginaInBestand, dpi);
            string pad = Path.Combine(tempdir, bestand);
            if (!File.Exists(pad))
            {
                int doc = 0;
                try
                {
                    // The source is only loaded and rendered when no cached file exists. Any
                    // failure returns null, and the loaded document is removed in finally.
                    if (!File.Exists(blad.Bestand))
                        return null;
                    if (dpl.LoadFromFile(blad.Bestand, "") != 1)
                        return null;
                    doc = dpl.SelectedDocument();
                    dpl.SetDPLRFileName(Path.Combine(dllDir, "Evriza_render.dll"));
                    dpl.SelectRenderer(3);
                    dpl.SetJPEGQuality(85);
                    if (dpl.RenderPageToFile(dpi, blad.PaginaInBestand, 1, pad) != 1)
                        return null;
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    if (doc != 0)
                        try { dpl.RemoveDocument(doc); } catch { }
                }
            }
            try
            {
                // The file is read fully into memory first, so the returned image does not keep
                // the file open.
                return Image.FromStream(new MemoryStream(File.ReadAllBytes(pad)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Describes one page: its source file, its page number counted from 1, and its size.
        /// </summary>
        internal sealed class Blad
        {
            public string Bestand;
            public int PaginaInBestand;
            public SizeF Maat; // in punten
        }
    }
}
