/*
 * Subclass adding no behaviour; exposes both TalbeNia.PDFLibrary constructors here.
 */
namespace DebenuPDFLibraryDLL1611
{
    public class PDFLibrary : TalbeNia.PDFLibrary
    {
        public PDFLibrary()
        {
        }

        public PDFLibrary(string dllPath) : base(dllPath)
        {
        }
    }
}
