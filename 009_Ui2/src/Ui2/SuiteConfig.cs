namespace PDFixer
{
    /// <summary>Wat PDFixer van de instellingen van de hele suite overneemt.</summary>
    internal static class SuiteConfig
    {
        /// <summary>De taal van de suite (Opties\Country: een landcode als "001" of een taalcode als "nl").</summary>
        public static string SuiteLanguage()
        {
            return Settings.Get("Opties", "Country", "001");
        }
    }
}
