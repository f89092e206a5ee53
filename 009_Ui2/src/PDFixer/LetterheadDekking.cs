namespace PDFixer
{
    /// <summary>Hoe een briefpapier over de pagina komt.</summary>
    public enum LetterheadDekking
    {
        /// <summary>
        /// Standaard is value 0 and thus the default when unset.
        /// </summary>
        Standaard,
        Voorgrond,
        Vermenigvuldigen
    }
}
