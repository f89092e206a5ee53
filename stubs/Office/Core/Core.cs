// Stand-in for office.dll, the shared Office interop assembly (Microsoft.Office.Core: only the members 016 calls), and
// for the printer "Evriza PDF Creator (Printer)", a device that can't be had here. On Windows its driver hands the job
// to PStill and Evriza, which write the PDF where the printer settings say: HKCU Software\Evriza PDF Creator (Printer),
// OutputFile (a file, or a folder for <document>.pdf). The stand-in Word and Excel hand it the document's text and it
// writes that PDF there at once. Another printer is another device: nothing is written.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }
}

namespace OfficeStandIn
{
    public static class Printer
    {
        public const string Naam = "Evriza PDF Creator (Printer)";

        public static void Print(string printer, string document, string tekst)
        {
            if (printer == null || !printer.StartsWith(Naam)) return;
            string uit = Registry.GetValue(@"HKEY_CURRENT_USER\Software\" + Naam, "OutputFile", "") as string ?? "";
            if (uit == "" || Directory.Exists(uit) || uit.EndsWith("\\") || uit.EndsWith("/"))
                uit = Path.Combine(uit == "" ? Path.GetTempPath() : uit, Path.GetFileNameWithoutExtension(document) + ".pdf");
            Pdf(uit, tekst);
        }

        /// <summary>A one-page PDF showing the text line by line in Helvetica.</summary>
        public static void Pdf(string pad, string tekst)
        {
            string inhoud = "BT /F1 11 Tf 14 TL 56 790 Td" + string.Concat((tekst ?? "").Replace("\r", "").Split('\n')
                .Select(r => " (" + r.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*")) + " ET";
            string[] objecten = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + inhoud.Length + " >>\nstream\n" + inhoud + "\nendstream" };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var plekken = new List<int>();
            for (int i = 0; i < objecten.Length; i++)
            {
                plekken.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objecten[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 6\n0000000000 65535 f \n").Append(string.Concat(plekken.Select(p => p.ToString("D10") + " 00000 n \n")));
            pdf.Append("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pad)));
            File.WriteAllBytes(pad, Encoding.GetEncoding(28591).GetBytes(new string(pdf.ToString().Select(c => c > 255 ? '?' : c).ToArray())));
        }
    }
}
