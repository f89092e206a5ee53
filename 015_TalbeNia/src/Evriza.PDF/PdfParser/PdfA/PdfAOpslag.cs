namespace TalbeNia.PdfA
{
    /// <summary>
    /// Resultaat van het PDF/A-bewust opslaan.
    /// </summary>
    public sealed class PdfAOpslagUitkomst
    {
        public int PartVoor;
        public int PartNa;
        public string ConformanceVoor;
        public string ConformanceNa;
        /// <summary>True als de document-claim is verwijderd omdat de inhoud niet
        /// (meer) aan dezelfde standaard voldeed.</summary>
        public bool ClaimVervallen;
        /// <summary>Toelichting.</summary>
        public string Reden;
        public PdfAResultaat Controle;

        public bool NiveauGewijzigd
        {
            // Always false when the claim was dropped. Conformance compares case-insensitively, so
            // "b" equals "B".
            get { return !ClaimVervallen && (PartNa != PartVoor || !string.Equals(ConformanceNa, ConformanceVoor, System.StringComparison.OrdinalIgnoreCase)); }
        }
    }
}
