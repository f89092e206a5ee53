using System.IO;
using System.Linq;
using System.Text;
using TalbeNia;
using TalbeNia.Cos;
using TalbeNia.PdfA;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>015 TalbeNia: PDF/A through PDFLibrary, as the programs call it (SetPDFAMode, and SaveToFile for every file that claims PDF/A).</summary>
    public class PdfATests
    {
        static string Metadata(PdfDocument d)
        {
            // The catalog's Metadata stream is decoded through its filters and read as UTF-8 XMP.
            var m = (PdfStream)d.Resolve(d.Catalog.Get("Metadata"));
            return Encoding.UTF8.GetString(m.GetDecoded(d.Resolve));
        }

        [Fact]
        public void EenPdfWordtPdfA2MetOutputIntentXmpEnIngeslotenLettertype()
        {
            string map = Programma.TijdelijkeMap();
            // A JavaScript OpenAction is not allowed in PDF/A, so the conversion has to drop it
            // (see the Null assert below).
            string bron = KleinePdf.EenPagina(Path.Combine(map, "in.pdf"),
                "/OpenAction << /S /JavaScript /JS (app.alert(1)) >>");
            string doel = Path.Combine(map, "uit.pdf");
            var pdf = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
            Assert.Equal(1, pdf.LoadFromFile(bron, ""));

            Assert.Equal(1, pdf.SetPDFAMode(201));

            PdfAResultaat r = pdf.LastPdfAResult;
            Assert.True(r.Gelukt, pdf.LastPdfAReport);
            Assert.Equal(2, r.Part);
            Assert.StartsWith("PDF/A-2b gemaakt", pdf.LastPdfAReport);
            // The source uses Helvetica without embedding it. PDF/A requires every font to be
            // embedded, so a substitute is embedded under the old name.
            Assert.Contains(r.Wijzigingen, w => w.StartsWith("lettertype Helvetica ingesloten als LiberationSans-Regular"));
            Assert.Contains(r.Wijzigingen, w => w.StartsWith("OutputIntent (sRGB)"));
            Assert.Contains(r.Wijzigingen, w => w.StartsWith("DeviceCMYK gekoppeld"));
            Assert.Contains(r.Wijzigingen, w => w.Contains("actie"));
            Assert.Equal(1, pdf.SaveToFile(doel));

            string uit;
            Assert.True(KleinePdf.Gereedschap("qpdf", "--check \"" + doel + "\"", out uit) == 0, uit);
            Assert.True(KleinePdf.Gereedschap("pdfinfo", "\"" + doel + "\"", out uit) == 0, uit);
            Assert.Matches(@"Pages:\s+1\n", uit);
            KleinePdf.Gereedschap("pdffonts", "\"" + doel + "\"", out uit);
            Assert.Matches(@"Helvetica\s+TrueType\s+WinAnsi\s+yes\s+yes", uit);
            KleinePdf.Gereedschap("pdftotext", "\"" + doel + "\" -", out uit);
            Assert.Contains("Evriza archief", uit);

            PdfDocument d = PdfDocument.LoadFile(doel);
            var intent = d.ResolveDict(((PdfArray)d.Resolve(d.Catalog.Get("OutputIntents")))[0]);
            // GTS_PDFA1 is the output intent subtype for every PDF/A part, part 2 included.
            Assert.Equal("GTS_PDFA1", intent.NameValue("S"));
            // N 3: the destination profile has three components (RGB).
            Assert.Equal(3, ((PdfStream)d.Resolve(intent.Get("DestOutputProfile"))).Dict.IntValue("N", 0));
            Assert.Contains("<pdfaid:part>2</pdfaid:part>", Metadata(d));
            Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", Metadata(d));
            Assert.Null(d.Catalog.Get("OpenAction"));
            var kleur = d.ResolveDict(d.ResolveDict(d.Pages[0].Dict.Get("Resources")).Get("ColorSpace"));
            // DeviceCMYK on the page is mapped through a DefaultCMYK colour space in the page
            // resources.
            Assert.NotNull(kleur.Get("DefaultCMYK"));
        }

        [Fact]
        public void BijlagenVolgensHetBeleid()
        {
            string map = Programma.TijdelijkeMap();
            // A document with one embedded file (object 6 the file specification, 7 the file).
            string bron = KleinePdf.EenPagina(Path.Combine(map, "bijlage.pdf"),
                "/Names << /EmbeddedFiles << /Names [(factuur.xml) 6 0 R] >> >>",
                "<< /Type /Filespec /F (factuur.xml) /EF << /F 7 0 R >> >>",
                KleinePdf.Stroom("/Type /EmbeddedFile", "<factuur/>"));

            // The three policies run in this order on one document. A refusal leaves the
            // attachment in place for Behouden, and Verwijderen, which removes it, has to come
            // last.
            var pdf = new TalbeNia.PDFLibrary();
            Assert.Equal(1, pdf.LoadFromFile(bron, ""));
            Assert.Equal(new[] { "factuur.xml" }, pdf.PdfABijlageNamen());

            pdf.PdfABijlagenBeleid = PdfABijlagen.Weigeren;
            PdfAResultaat geweigerd = pdf.MakePdfA(2, "B");
            Assert.False(geweigerd.Gelukt);
            Assert.Equal("pdfa_attachments", geweigerd.Redenen.Single().Key);
            // A refused conversion writes no PDF/A claim.
            Assert.False(pdf.HeeftPdfAClaim());

            pdf.PdfABijlagenBeleid = PdfABijlagen.Behouden;
            PdfAResultaat behouden = pdf.MakePdfA(2, "B");
            Assert.True(behouden.Gelukt, behouden.Verslag());
            // PDF/A-2 only allows embedded files that are PDF/A themselves, so keeping the XML
            // raises the part to 3 and adds a warning.
            Assert.Equal(3, behouden.Part);
            Assert.Equal(new[] { "factuur.xml" }, behouden.BijlagenBehouden);
            Assert.Equal("pdfa_part3_attachments", behouden.Waarschuwingen.Single().Key);

            pdf.PdfABijlagenBeleid = PdfABijlagen.Verwijderen;
            PdfAResultaat verwijderd = pdf.MakePdfA(2, "B");
            Assert.True(verwijderd.Gelukt, verwijderd.Verslag());
            Assert.Equal(2, verwijderd.Part);
            Assert.Equal(new[] { "factuur.xml" }, verwijderd.BijlagenVerwijderd);
            Assert.Empty(pdf.PdfABijlageNamen());
        }

        [Fact]
        public void EenBestandDatPdfAClaimtBlijftDatBijOpslaanBehalveMetWachtwoord()
        {
            string map = Programma.TijdelijkeMap();
            const string xmp = "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">"
                + "<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\" pdfaid:part=\"2\" pdfaid:conformance=\"U\"/>"
                + "</rdf:RDF></x:xmpmeta>";
            // A TrueType font the file does not embed, with widths of its own.
            string font = "<< /Type /Font /Subtype /TrueType /BaseFont /TimesNewRoman,Bold /FirstChar 32 /LastChar 126 /Widths ["
                + string.Join(" ", Enumerable.Repeat("600", 95)) + "] /Encoding /WinAnsiEncoding >>";
            // A TrueType font without a FontFile: saving has to embed it for the part 2 claim to
            // hold.
            string bron = KleinePdf.EenPaginaMet(Path.Combine(map, "claim.pdf"), font, "/Metadata 6 0 R",
                KleinePdf.Stroom("/Type /Metadata /Subtype /XML", xmp));

            var pdf = new TalbeNia.PDFLibrary();
            Assert.Equal(1, pdf.LoadFromFile(bron, ""));
            string doel = Path.Combine(map, "opgeslagen.pdf");
            // Saving a file that claims PDF/A keeps the claim (part 2, U) and adds what it lacks,
            // here an OutputIntent and the embedded font.
            Assert.Equal(1, pdf.SaveToFile(doel));

            PdfAOpslagUitkomst o = pdf.LastPdfAOpslag;
            Assert.False(o.ClaimVervallen);
            Assert.Equal(2, o.PartNa);
            Assert.Equal("U", o.ConformanceNa);
            PdfDocument d = PdfDocument.LoadFile(doel);
            Assert.NotNull(d.Catalog.Get("OutputIntents"));
            Assert.Contains("<pdfaid:conformance>U</pdfaid:conformance>", Metadata(d));
            string uit;
            Assert.True(KleinePdf.Gereedschap("qpdf", "--check \"" + doel + "\"", out uit) == 0, uit);
            KleinePdf.Gereedschap("pdffonts", "\"" + doel + "\"", out uit);
            // The "+" before the name is the tag of an embedded subset.
            Assert.Matches(@"\+TimesNewRoman,Bold\s+TrueType\s+WinAnsi\s+yes\s+yes\s+yes", uit);

            // PDF/A forbids encryption, so an encrypted save drops the claim and the Metadata
            // stream with it.
            Assert.Equal(1, pdf.Encrypt("eigenaar", "geheim", 4, pdf.EncodePermissions(1, 1, 1, 1, 1, 1, 1, 1)));
            string beveiligd = Path.Combine(map, "beveiligd.pdf");
            Assert.Equal(1, pdf.SaveToFile(beveiligd));
            Assert.True(pdf.LastPdfAOpslag.ClaimVervallen);
            Assert.Equal("pdfa_claim_removed_encryption", pdf.LastPdfAOpslag.Reden);
            Assert.Null(PdfDocument.LoadFile(beveiligd, "geheim").Catalog.Get("Metadata"));
        }
    }
}
