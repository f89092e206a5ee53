namespace PDFixer
{
    /// <summary>Wat de beheerder per beleid (<see cref="RegConfig"/>) aan of uit kan zetten.</summary>
    internal static class Policy
    {
        /// <summary>Mag PDFixer een licentie laten kopen, of alleen een licentie laten invoeren.</summary>
        public static bool BuyButtonEnabled { get { return RegConfig.ReadSwitch("BuyButton", true); } }

        /// <summary>Mag PDFixer zelf naar een nieuwere versie zoeken.</summary>
        public static bool AutoUpdateEnabled { get { return RegConfig.ReadSwitch("AutoUpdate", true); } }
    }
}
