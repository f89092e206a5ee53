// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel: only the members 001 and 016 call) and for
// Excel, which can't run here. ApplicationClass carries Excel.Application's CLSID, as the interop assembly's class does.
// It opens a file as a workbook of one sheet of plain text, exports that as PDF and prints it to the printer named in
// the call or its ActivePrinter (the printer stand-in). Its country code is 1 (English).
using System.IO;
using System.Runtime.InteropServices;
using OfficeStandIn;

namespace Microsoft.Office.Interop.Excel
{
    public interface _Application
    {
        Workbook ActiveWorkbook { get; }
        object ActiveSheet { get; }
        string ActivePrinter { get; set; }
        Application Application { get; }
        object get_International(object Index);
    }
    public interface Application : _Application
    {
        bool Visible { get; set; }
        bool ScreenUpdating { get; set; }
        Workbooks Workbooks { get; }
        void Quit();
    }
    public interface Workbooks
    {
        Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword,
            object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify, object Converter,
            object AddToMru, object Local, object CorruptLoad);
    }
    public interface Workbook
    {
        string FullName { get; }
        Sheets Worksheets { get; }
        void PrintOut(object From, object To, object Copies, object Preview, object ActivePrinter, object PrintToFile, object Collate, object PrToFileName);
        void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality, object IncludeDocProperties,
            object IgnorePrintAreas, object From, object To, object OpenAfterPublish, object FixedFormatExtClassPtr);
        void Close(object SaveChanges, object Filename, object RouteWorkbook);
    }
    public interface Sheets
    {
        int Count { get; }
        void PrintOutEx(object From, object To, object Copies, object Preview, object ActivePrinter, object PrintToFile, object Collate, object PrToFileName, object IgnorePrintAreas);
    }
    public interface Worksheet
    {
        void PrintOut(object From, object To, object Copies, object Preview, object ActivePrinter, object PrintToFile, object Collate, object PrToFileName);
    }
    public enum XlFixedFormatType { xlTypePDF = 0 }
    public enum XlApplicationInternational { xlCountryCode = 1 }

    [Guid("00024500-0000-0000-C000-000000000046")]
    public class ApplicationClass : Application, Workbooks
    {
        WorkbookClass actief;
        public Workbook ActiveWorkbook => actief;
        public object ActiveSheet => actief;
        public string ActivePrinter { get; set; } = "";
        public Application Application => this;
        public object get_International(object Index) => 1;
        public bool Visible { get; set; }
        public bool ScreenUpdating { get; set; }
        public Workbooks Workbooks => this;
        public void Quit() { actief = null; }

        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword,
            object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify, object Converter,
            object AddToMru, object Local, object CorruptLoad)
        {
            return actief = new WorkbookClass { FullName = Path.GetFullPath(Filename), Excel = this };
        }
    }

    class WorkbookClass : Workbook, Sheets, Worksheet
    {
        public ApplicationClass Excel;
        public string FullName { get; set; }
        public Sheets Worksheets => this;
        public int Count => 1;

        public void PrintOut(object From, object To, object Copies, object Preview, object ActivePrinter, object PrintToFile, object Collate, object PrToFileName)
        {
            Printer.Print(ActivePrinter as string ?? Excel.ActivePrinter, FullName, File.ReadAllText(FullName));
        }

        public void PrintOutEx(object From, object To, object Copies, object Preview, object ActivePrinter, object PrintToFile, object Collate, object PrToFileName, object IgnorePrintAreas)
        {
            PrintOut(From, To, Copies, Preview, ActivePrinter, PrintToFile, Collate, PrToFileName);
        }

        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality, object IncludeDocProperties,
            object IgnorePrintAreas, object From, object To, object OpenAfterPublish, object FixedFormatExtClassPtr)
        {
            Printer.Pdf((string)Filename, File.ReadAllText(FullName));
        }

        public void Close(object SaveChanges, object Filename, object RouteWorkbook) { }
    }
}
