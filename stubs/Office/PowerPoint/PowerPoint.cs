// Stand-in for PowerPoint's interop assembly (Microsoft.Office.Interop.PowerPoint): only the types and members 016 calls
// (Converters.MS_PPT). No job here converts a presentation: there is no class behind them.
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public interface Application
    {
        Presentations Presentations { get; }
        void Quit();
    }
    public interface Presentations
    {
        Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow);
    }
    public interface Presentation
    {
        void ExportAsFixedFormat(string Path, PpFixedFormatType FixedFormatType, PpFixedFormatIntent Intent, MsoTriState FrameSlides,
            PpPrintHandoutOrder HandoutOrder, PpPrintOutputType OutputType, MsoTriState PrintHiddenSlides, object PrintRange,
            PpPrintRangeType RangeType, string SlideShowName, bool IncludeDocProperties, bool KeepIRMSettings, bool DocStructureTags,
            bool BitmapMissingFonts, bool UseISO19005_1, object ExternalExporter);
        void Close();
    }
    public enum PpFixedFormatType { ppFixedFormatTypePDF = 2 }
    public enum PpFixedFormatIntent { ppFixedFormatIntentPrint = 2 }
    public enum PpPrintHandoutOrder { ppPrintHandoutHorizontalFirst = 2 }
    public enum PpPrintOutputType { ppPrintOutputSlides = 1 }
    public enum PpPrintRangeType { ppPrintAll = 1 }
}
