using TalbeNia;
using System.Collections.Generic;

namespace PDFixer
{
    /// <summary>
    /// Aanmeldpunt voor de pdfLib-analyse van een briefpapier- of afsluitpagina.
    /// Eén oproepvorm, zodat het voorvertoon en het opbouwen dezelfde analyse gebruiken.
    /// </summary>
    public static class LetterheadTransparency
    {
        /// <summary>
        /// Kijk op één pagina wat een tekening daar meekreeg. Bij een mislukte analyse
        /// komt <see cref="PageCoverage.None"/> terug: dan is er niets te melden.
        /// </summary>
        public static PageCoverage AnalyzePage(DebenuPDFLibraryDLL1611.PDFLibrary dpl, int docId,
                                               int page, bool removeWhiteFills)
        {
            int removed;
            // For callers that only need the coverage flags; the count of removed fills is
            // dropped.
            return AnalyzePage(dpl, docId, page, removeWhiteFills, out removed);
        }

        /// <summary>
        /// Idem, plus het aantal weggehaalde witte vlakken.
        /// </summary>
        public static PageCoverage AnalyzePage(DebenuPDFLibraryDLL1611.PDFLibrary dpl, int docId,
                                               int page, bool removeWhiteFills, out int removed)
        {
            removed = 0;
            try
            {
                // The page number applies to the selected document, so the document is selected
                // first.
                dpl.SelectDocument(docId);
                if (dpl.SelectPage(page) != 1) return PageCoverage.None;
                return dpl.AnalyzePageCoverage(removeWhiteFills, out removed);
            }
            catch { return PageCoverage.None; }
        }

        /// <summary>
        /// Kijk over een reeks paginanummers en tel alles op. Paginas die niet te
        /// analyseren zijn, geven hun zwijgende waarde en blokkeren de rest niet.
        /// </summary>
        public static PageCoverage AnalyzePages(DebenuPDFLibraryDLL1611.PDFLibrary dpl, int docId,
                                                IEnumerable<int> pages, bool removeWhiteFills,
                                                int maxPages)
        {
            PageCoverage gevonden = PageCoverage.None;
            int geteld = 0;
            foreach (int page in pages)
            {
                // The counter rises before the check, so at most maxPages pages are analysed. A
                // maxPages of zero or less returns None. Flags from all pages are OR-ed together.
                if (++geteld > maxPages) break;
                gevonden |= AnalyzePage(dpl, docId, page, removeWhiteFills);
            }
            return gevonden;
        }
    }
}
