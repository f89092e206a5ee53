/*
 * Drives the PDFLibrary class the way the programs do: merging, deleting, rotating, moving,
 * splitting, a page tree with intermediate nodes, text, document information and encryption. It
 * works on small PDFs that KleinePdf writes and checks the results with KleinePdf.Tekst, qpdf and
 * pdfinfo. The tests expect 1 from a call that succeeds and 0 from one that fails, with
 * LastErrorCode giving the reason. The last test also runs the PdfDocument parser and PdfWriter
 * directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using TalbeNia;
using TalbeNia.Cos;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>015 TalbeNia: documents and pages through PDFLibrary, as the programs call it.</summary>
    public class TalbeNiaDocumentTests
    {
        /// <summary>
        /// Taken once per class instance, which xUnit creates for each test.
        /// </summary>
        private readonly string _map = Programma.TijdelijkeMap();

        /// <summary>
        /// Form feeds between pages become bars, newlines are dropped and outer bars trimmed. Pages
        /// A1, A2 and B1 read "A1|A2|B1", and a blank page leaves an empty slot, as in
        /// "P2|P3|P1||P4".
        /// </summary>
        private static string Paginas(string pdf) => KleinePdf.Tekst(pdf).Replace("\f", "|").Replace("\n", "").Trim('|');

        [Fact]
        public void SamenvoegenZoalsPelriBex()
        {
            string a = KleinePdf.Paginas(Path.Combine(_map, "a.pdf"), "A1", "A2");
            string b = KleinePdf.Paginas(Path.Combine(_map, "b.pdf"), "B1");
            string uit = Path.Combine(_map, "samen.pdf");
            var pdfL = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");

            pdfL.LoadFromFile(a, "");
            // SelectedDocument right after each load gives that document's id. The base document
            // is selected again before the merge, so b's page is appended to a.
            int basedoc = pdfL.SelectedDocument();
            pdfL.LoadFromFile(b, "");
            int mergdoc = pdfL.SelectedDocument();
            pdfL.SelectDocument(basedoc);
            Assert.Equal(1, pdfL.MergeDocument(mergdoc));
            Assert.Equal(1, pdfL.SaveToFile(uit));

            Assert.True(KleinePdf.QpdfAkkoord(uit));
            Assert.Equal("A1|A2|B1", Paginas(uit));
        }

        [Fact]
        public void PaginasVerwijderenDraaienVerplaatsenEnUitknippen()
        {
            string bron = KleinePdf.Paginas(Path.Combine(_map, "bron.pdf"), "P1", "P2", "P3", "P4", "P5");
            var pdf = new DebenuPDFLibraryDLL1611.PDFLibrary();
            Assert.Equal(1, pdf.LoadFromFile(bron, ""));
            // Deletes one page from page 2 (P2), so later numbers refer to P1, P3, P4, P5.
            Assert.Equal(4, pdf.DeletePages(2, 1));       // the pages left, as Debenu counts
            pdf.SelectPage(1);
            Assert.Equal(1, pdf.RotatePage(90));
            // Page 4 is now P5; moving it to position 1 gives P5, P1, P3, P4.
            pdf.SelectPage(4);
            Assert.Equal(1, pdf.MovePage(1));
            string bewerkt = Path.Combine(_map, "bewerkt.pdf");
            Assert.Equal(1, pdf.SaveToFile(bewerkt));
            Assert.True(KleinePdf.QpdfAkkoord(bewerkt));
            Assert.Equal("P5|P1|P3|P4", Paginas(bewerkt));

            // Split as TeltaNor does: a range of the loaded file to its own file.
            Assert.Equal(1, pdf.LoadFromFile(bewerkt, ""));
            // Pages 2 and 3 of the reloaded file are P1 and P3. The rotation set on P1 goes with
            // it, so PageRotation reads 90 for page 1 of the part.
            Assert.Equal(1, pdf.ExtractPageRanges("2-3"));
            string deel = Path.Combine(_map, "deel.pdf");
            Assert.Equal(1, pdf.SaveToFile(deel));
            Assert.Equal("P1|P3", Paginas(deel));
            pdf.SelectPage(1);
            Assert.Equal(90, pdf.PageRotation());
        }

        [Fact]
        public void VerplaatsenEnInvoegenInEenPaginaboomMetTussenknopen()
        {
            // The root holds two /Pages nodes of two pages each, as larger files have them.
            var objecten = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 4 >>",
                "<< /Type /Pages /Parent 2 0 R /Kids [6 0 R 8 0 R] /Count 2 >>", "<< /Type /Pages /Parent 2 0 R /Kids [10 0 R 12 0 R] /Count 2 >>", KleinePdf.Helvetica };
            for (int p = 1; p <= 4; p++)
            {
                // Objects are numbered from 1 in list order, so objecten.Count + 2 is the number
                // of the stream added next. Pages become 6, 8, 10, 12 with contents 7, 9, 11, 13,
                // and P1 and P2 hang under node 3, P3 and P4 under node 4.
                objecten.Add("<< /Type /Page /Parent " + (p < 3 ? 3 : 4) + " 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents " + (objecten.Count + 2) + " 0 R >>");
                objecten.Add(KleinePdf.Stroom("", "BT /F1 24 Tf 72 700 Td (P" + p + ") Tj ET"));
            }
            var pdf = new DebenuPDFLibraryDLL1611.PDFLibrary();
            Assert.Equal(1, pdf.LoadFromFile(KleinePdf.Schrijf(Path.Combine(_map, "boom.pdf"), objecten.ToArray()), ""));
            pdf.SelectPage(1);
            // P1 moves into the second intermediate node, giving P2, P3, P1, P4. InsertPages then
            // adds one blank page that ends up fourth, and the root Count must grow to 5.
            Assert.Equal(1, pdf.MovePage(3));
            Assert.Equal(1, pdf.InsertPages(4, 1));
            string uit = Path.Combine(_map, "boom-uit.pdf");
            Assert.Equal(1, pdf.SaveToFile(uit));
            Assert.True(KleinePdf.QpdfAkkoord(uit));
            Assert.Equal("P2|P3|P1||P4", Paginas(uit));
            PdfDocument doc = PdfDocument.LoadFile(uit);
            Assert.Equal(5, doc.ResolveDict(doc.Catalog.Get("Pages")).IntValue("Count", 0));
        }

        [Fact]
        public void PaginatekstEnDocumentinformatie()
        {
            string bron = KleinePdf.Paginas(Path.Combine(_map, "info.pdf"), "Hallo Evriza");
            var pdf = new DebenuPDFLibraryDLL1611.PDFLibrary();
            pdf.LoadFromFile(bron, "");
            pdf.SelectPage(1);
            Assert.Contains("Hallo Evriza", pdf.GetPageText(0));

            // The accented and euro characters must come back unchanged, both from pdfinfo and
            // after a reload.
            Assert.Equal(1, pdf.SetInformation(2, "Jaarverslag é€"));
            string uit = Path.Combine(_map, "info-uit.pdf");
            pdf.SaveToFile(uit);
            string info;
            KleinePdf.Gereedschap("pdfinfo", "\"" + uit + "\"", out info);
            Assert.Contains("Jaarverslag é€", info);
            pdf.LoadFromFile(uit, "");
            Assert.Equal("Jaarverslag é€", pdf.GetInformation(2));
        }

        [Theory]
        [InlineData(1)] // RC4 128
        [InlineData(2)] // AES 128
        [InlineData(4)] // AES 256
        public void VersleutelenMetWachtwoordEnRechten(int sterkte)
        {
            string bron = KleinePdf.Paginas(Path.Combine(_map, "open.pdf"), "Geheim");
            var pdf = new DebenuPDFLibraryDLL1611.PDFLibrary();
            pdf.LoadFromFile(bron, "");
            int rechten = pdf.EncodePermissions(1, 0, 0, 0, 1, 0, 0, 1);
            Assert.Equal(1, pdf.Encrypt("eigenaar", "gebruiker", sterkte, rechten));
            string dicht = Path.Combine(_map, "dicht.pdf");
            Assert.Equal(1, pdf.SaveToFile(dicht));

            Assert.True(KleinePdf.QpdfAkkoord(dicht, "gebruiker"));
            Assert.Contains("Geheim", KleinePdf.Tekst(dicht, "gebruiker"));

            // A wrong password fails the load with 404; the user and owner passwords both open it.
            Assert.Equal(0, pdf.LoadFromFile(dicht, "fout"));
            Assert.Equal(404, pdf.LastErrorCode());
            Assert.Equal(1, pdf.LoadFromFile(dicht, "gebruiker"));
            // Reports the strength passed to Encrypt, so each theory case reads back its own
            // value.
            Assert.Equal(sterkte, pdf.SecurityInfo(10));
            Assert.Equal(3, pdf.SecurityInfo(1));       // a user password is set
            Assert.Equal(1, pdf.SecurityInfo(3));       // printing allowed
            Assert.Equal(0, pdf.SecurityInfo(5));       // copying not
            Assert.Equal(1, pdf.LoadFromFile(dicht, "eigenaar"));
            // Page 1 is read straight from the file with the user password, apart from the
            // document just loaded.
            Assert.Contains("Geheim", pdf.GetTextBlockText(pdf.ExtractFilePageTextBlocks(dicht, "gebruiker", 1, 0), 1));

            // A wrong startxref: the scan rebuilds the file and decrypts what it finds.
            string tekst = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(dicht));
            // Latin-1 keeps every encrypted byte as it was. The +10 keeps "startxref" and the
            // character after it, and a bogus offset replaces the real one.
            File.WriteAllText(dicht, tekst.Substring(0, tekst.LastIndexOf("startxref") + 10) + "99999\n%%EOF\n", Encoding.GetEncoding(28591));
            Assert.Equal(1, pdf.LoadFromFile(dicht, "gebruiker"));
            pdf.SelectPage(1);
            Assert.Contains("Geheim", pdf.GetPageText(0));
        }

        [Fact]
        public void ParserEnSchrijverRondreisEnKapotteXref()
        {
            string bron = KleinePdf.Paginas(Path.Combine(_map, "rond.pdf"), "R1", "R2");
            byte[] data = File.ReadAllBytes(bron);
            PdfDocument geladen = PdfDocument.Load(data);
            // The loaded objects are written out and parsed again: two pages and no warnings mean
            // the writer's output needs no repair.
            PdfDocument doc = PdfDocument.Load(PdfWriter.Write(geladen.Objects, geladen.Gens, geladen.Trailer, null, -1, false));
            Assert.Equal(2, doc.PageCount);
            Assert.Empty(doc.Warnings);
            // Inside a string, parentheses and the backslash get a backslash; in a name, a space
            // becomes #20 and a slash #2F.
            Assert.Equal("(R\\)\\(\\\\)", Encoding.ASCII.GetString(PdfWriter.EncodeValue(new PdfString("R)(\\"))));
            Assert.Equal("/A#20B#2F", Encoding.ASCII.GetString(PdfWriter.EncodeValue(new PdfName("A B/"))));

            // A wrong startxref: the parser rebuilds the file by scanning and says so.
            string tekst = Encoding.ASCII.GetString(data);
            int plek = tekst.LastIndexOf("startxref\n") + 10;
            File.WriteAllText(bron, tekst.Substring(0, plek) + "99999\n%%EOF\n", Encoding.ASCII);
            var pdf = new DebenuPDFLibraryDLL1611.PDFLibrary();
            Assert.Equal(1, pdf.LoadFromFile(bron, ""));
            Assert.Equal(2, pdf.PageCount());
            // The rebuilt file still has both pages, and the parser records a warning about the
            // repair.
            Assert.NotEmpty(PdfDocument.LoadFile(bron).Warnings);

            File.WriteAllText(bron, "%PDF-1.4\ngeen pdf\n%%EOF\n");
            // A file with a header but no objects or xref fails with error 401.
            Assert.Equal(0, pdf.LoadFromFile(bron, ""));
            Assert.Equal(401, pdf.LastErrorCode());
        }
    }
}
