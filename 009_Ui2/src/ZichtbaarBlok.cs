namespace PDFixer.Ui2
{
    /// <summary>
    /// De zichtbare kant van een digitale handtekening: de geplaatste handtekening
    /// (afbeelding) wordt het uiterlijk van het ondertekeningsveld, op zijn eigen plek.
    /// </summary>
    internal sealed class ZichtbaarBlok
    {
        /// <summary>De afbeelding van de handtekening (PNG/JPEG).</summary>
        public string BeeldPad { get; set; }

        public string Naam { get; set; }

        /// <summary>De pagina, vanaf 0.</summary>
        public int PaginaIndex { get; set; }

        /// <summary>De plek in PDF-punten, oorsprong linksonder: x, y, breedte, hoogte.</summary>
        public double[] RectPt { get; set; }
    }
}
