using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Evriza.Tests
{
    /// <summary>Small PDF files written byte for byte (objects, xref, trailer), and Debian's PDF tools to look at the result.</summary>
    static class KleinePdf
    {
        /// <summary>Writes the objects (numbered from 1; object 1 is the catalog) with a correct xref table.</summary>
        public static string Schrijf(string pad, params string[] objecten)
        {
            var ms = new MemoryStream();
            var offsets = new List<long>();
            // Code page 28591 maps each char to a single byte, so ms.Position counts exactly the
            // bytes the xref offsets point at.
            void Ascii(string s) { byte[] b = Encoding.GetEncoding(28591).GetBytes(s); ms.Write(b, 0, b.Length); }
            // The second line holds bytes above 127, as PDF readers expect of a file with binary
            // content.
            Ascii("%PDF-1.7\n%\xE2\xE3\xCF\xD3\n");
            for (int i = 0; i < objecten.Length; i++)
            {
                offsets.Add(ms.Position);
                Ascii((i + 1) + " 0 obj\n" + objecten[i] + "\nendobj\n");
            }
            long xref = ms.Position;
            // Entry 0 is the free head of the list, so the count is objecten.Length + 1. Each
            // entry line is 20 bytes including its space and newline.
            Ascii("xref\n0 " + (objecten.Length + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offsets) Ascii(o.ToString("D10") + " 00000 n \n");
            // /Size counts object 0 as well. For example, two objects give /Size 3.
            Ascii("trailer\n<< /Size " + (objecten.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            File.WriteAllBytes(pad, ms.ToArray());
            return pad;
        }

        /// <summary>A stream object with its /Length.</summary>
        public static string Stroom(string dict, string inhoud)
        {
            // /Length is the char count, which equals the byte count only for Latin-1 text. The
            // newline before endstream is not part of the length.
            return "<< " + dict + " /Length " + inhoud.Length + " >>\nstream\n" + inhoud + "\nendstream";
        }

        public const string Helvetica = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>";

        /// <summary>One A4 page (object 3) with text in a font (object 5, not embedded), an RGB and a CMYK fill; catalog 1, pages 2.</summary>
        public static string EenPagina(string pad, string catalogus = "", params string[] meer)
        {
            return EenPaginaMet(pad, Helvetica, catalogus, meer);
        }

        public static string EenPaginaMet(string pad, string font, string catalogus, params string[] meer)
        {
            var objecten = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R " + catalogus + " >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                Stroom("", "1 0 0 rg 50 700 100 50 re f 0 0 0 1 k 50 600 100 50 re f BT /F1 24 Tf 72 760 Td (Evriza archief) Tj ET"),
                font,
            };
            // Extra objects are numbered 6 onward; catalogus can refer to them by those numbers.
            objecten.AddRange(meer);
            return Schrijf(pad, objecten.ToArray());
        }

        /// <summary>Runs a Debian tool (qpdf, pdfinfo, pdffonts, pdftotext) and returns its exit code and output.</summary>
        public static int Gereedschap(string programma, string argumenten, out string uitvoer)
        {
            var info = new ProcessStartInfo(programma, argumenten)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                // Stdout is read fully before stderr, and both are read before WaitForExit. The
                // caller gets them concatenated.
                uitvoer = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>A PDF with one A4 page per text, each page showing its text in Helvetica.</summary>
        public static string Paginas(string pad, params string[] teksten)
        {
            // Object 2 is a placeholder until the kids are known; Helvetica is object 3.
            var objecten = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, Helvetica };
            var kids = new StringBuilder();
            foreach (string t in teksten)
            {
                objecten.Add(Stroom("", "BT /F1 24 Tf 72 700 Td (" + t + ") Tj ET"));
                // objecten.Count is the number of the stream just added. For the first text the
                // stream is 4 and the page 5, for the second 6 and 7.
                objecten.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents "
                             + objecten.Count + " 0 R >>");
                kids.Append(objecten.Count).Append(" 0 R ");
            }
            objecten[1] = "<< /Type /Pages /Kids [" + kids + "] /Count " + teksten.Length + " >>";
            return Schrijf(pad, objecten.ToArray());
        }

        /// <summary>The text of a PDF as pdftotext reads it, pages separated by form feeds.</summary>
        public static string Tekst(string pdf, string wachtwoord = null)
        {
            string uit;
            // "-" sends the text to stdout. The exit code is ignored here.
            Gereedschap("pdftotext", (wachtwoord != null ? "-upw " + wachtwoord + " " : "") + "\"" + pdf + "\" -", out uit);
            return uit;
        }

        /// <summary>True when qpdf finds no errors in the file.</summary>
        public static bool QpdfAkkoord(string pdf, string wachtwoord = null)
        {
            string uit;
            return Gereedschap("qpdf", "--check " + (wachtwoord != null ? "--password=" + wachtwoord + " " : "") + "\"" + pdf + "\"", out uit) == 0;
        }
    }
}
