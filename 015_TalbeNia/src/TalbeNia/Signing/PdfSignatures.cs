using System;

namespace TalbeNia.Signing
{
    // ================================================================== //
    //  SignOptions  —  opties voor het toepassen van een digitale handtekening
    // ================================================================== //
    public sealed class SignOptions
    {
        /// <summary>
        /// Reason, Location, ContactInfo and Name stay null unless set; they have no empty-string
        /// default.
        /// </summary>
        public string Reason;
        public string Location;
        public string ContactInfo;
        public string Name;             // wie ondertekent (toont in het veld)
        /// <summary>
        /// Defaults to 0, so leaving it unset targets the first page.
        /// </summary>
        public int PageIndex;           // 0-based
        /// <summary>
        /// Nullable so that an unset value stays distinct from any explicit time.
        /// </summary>
        public DateTime? SigningTime;
        /// <summary>
        /// On by default, like Timestamp, so callers must set false to opt out.
        /// </summary>
        public bool Pades = true;
        public bool Timestamp = true;   // RFC3161 via TsaUrl
        // URL van de TSA
        public string TsaUrl = "http://tsa.certum.pl";
        public int EstimatedSize = 24000;
        // Laat leeg indien de PDF niet versleuteld is.
        public string Wachtwoord = "";

        // ---- zichtbare handtekening (optioneel) ----
        // Laat VisibleImage leeg voor een onzichtbare (standaard) handtekening.
        public byte[] VisibleImage;        // PNG/JPEG van de handtekeningafbeelding
        // PDF-ruimtecoördinaten in punten, onderaan-links oorsprong.
        // (x0, y0) = onderaan-links van het veld; (x1, y1) = bovenaan-rechts.
        public double[] VisibleRect;
    }
}
