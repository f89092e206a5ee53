/*
 * Declares shared UI types: the editing tools a user can pick, one OCR word with its text,
 * position, width and size, and two certificate routes.
 */
namespace PDFixer.Ui2
{
    internal enum Gereedschap
    {
        Handtekening,
        Tekst,
        Afbeelding,
        Invulveld,
        Symbool,
        Stempel,
        Verbergen,
        Watermerk,
        Briefpapier,
        Ocr
    }

    internal struct OcrWoord
    {
        public string Tekst;
        public double X;
        public double Basislijn;
        public double Breedte;
        public double Grootte;
    }

    internal enum CertRoute { Kaart, Windows }
}
