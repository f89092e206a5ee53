// Stand-in for Word's interop assembly (Microsoft.Office.Interop.Word) and for Word, which can't run here. 016's own
// _Application and _Document (016_ReferencesMail/src/word) are built into it; beside them only the members 001 and 016
// call. ApplicationClass carries Word.Application's CLSID, as the interop assembly's class does. It opens a file as a
// document of plain text, saves that as PDF (wdFormatPDF) and prints it to its ActivePrinter (the printer stand-in).
using System.IO;
using System.Runtime.InteropServices;
using OfficeStandIn;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// One ApplicationClass object acts as both Word and its Documents collection and keeps the
    /// last opened document, which ActiveDocument and PrintOut use until Quit clears it.
    /// </summary>
    [ComImport, Guid("00020970-0000-0000-C000-000000000046")]
    public interface Application : _Application { }
    public interface Document : _Document { }
    public interface Documents
    {
        Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform);
    }
    public enum WdSaveOptions { wdDoNotSaveChanges = 0 }
    public enum WdSaveFormat { wdFormatPDF = 17 }
    public enum WdPrintOutRange { wdPrintAllDocument = 0, wdPrintCurrentPage = 2 }

    [Guid("000209FF-0000-0000-C000-000000000046")]
    public class ApplicationClass : Application, Documents
    {
        DocumentClass actief;
        public string Name => "Microsoft Word";
        public Documents Documents => this;
        public Document ActiveDocument => actief;
        public bool Visible { get; set; }
        public bool ScreenUpdating { get; set; }
        public string ActivePrinter { get; set; } = "";

        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            // Unlike Word, only FileName is used here and the file is not read until SaveAs or
            // PrintOut, so a missing file is not reported at this point.
            return actief = new DocumentClass { FullName = Path.GetFullPath((string)FileName) };
        }

        public void PrintOut(ref object Background, ref object Append, ref object Range, ref object OutputFileName, ref object From,
            ref object To, ref object Item, ref object Copies, ref object Pages, ref object PageType, ref object PrintToFile,
            ref object Collate, ref object FileName, ref object ActivePrinterMacGX, ref object ManualDuplexPrint,
            ref object PrintZoomColumn, ref object PrintZoomRow, ref object PrintZoomPaperWidth, ref object PrintZoomPaperHeight)
        {
            // Every argument is ignored, unlike Word, which honors Range, Copies and the rest.
            Printer.Print(ActivePrinter, actief.FullName, File.ReadAllText(actief.FullName));
        }

        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) { actief = null; }
    }

    class DocumentClass : Document
    {
        public string FullName { get; set; }
        public string Name => Path.GetFileName(FullName);

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) { }

        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks)
        {
            if (!WdSaveFormat.wdFormatPDF.Equals(FileFormat)) throw new COMException("The stand-in Word saves as PDF only.");
            Printer.Pdf((string)FileName, File.ReadAllText(FullName));
        }
    }
}
