using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;

namespace PeldaVex
{
    public class AddinModule
    {
        public static AddinModule CurrentInstance { get; } = new AddinModule();

        public Microsoft.Office.Interop.Word._Application WordApp { get; set; }
        public Microsoft.Office.Interop.Excel._Application ExcelApp { get; set; }

        public AddinModule()
        {
        }
    }
}
