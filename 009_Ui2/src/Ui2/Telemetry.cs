/*
 * Counts usage events. Each public event method calls Tel, which receives either the caller's own
 * name or a composed key. Tel reads the stored count under the fixed section, adds one and writes
 * it back. No counts are held in memory, so the calls need no set-up and can come in any order.
 * UploadOnExit only writes the time the session ended, and MaybeUploadStale does nothing. Any
 * exception while counting or stamping is swallowed, so a counter never breaks the caller.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using ObneVio;

namespace PDFixer
{
    /// <summary>
    /// Gebruikstellers van PDFixer: elke gebeurtenis telt één op in de ini-tak van de suite (sectie Telemetry\PDFixer),
    /// op dezelfde manier als <see cref="FB.Program_use_count"/>. De tellers blijven op deze pc: de suite heeft
    /// geen adres voor gebruikscijfers (ObneVio.Telemetrie is alleen voor foutmeldingen).
    /// </summary>
    internal static class Telemetry
    {
        /// <summary>
        /// The doubled backslash is a single backslash in the string, so the section is
        /// Telemetry\PDFixer.
        /// </summary>
        private const string Sectie = "Telemetry\\PDFixer";

        /// <summary>
        /// CallerMemberName fills naam with the calling method's name, so PdfOpened() counts under
        /// "PdfOpened" without passing a string. Renaming such a method starts a fresh counter
        /// under the new name.
        /// </summary>
        private static void Tel([CallerMemberName] string naam = "")
        {
            try
            {
                int n;
                // If the stored text is not an int, or lies beyond int range, TryParse leaves n at
                // 0. The counter then restarts at 1 instead of throwing. Example: stored "41" is
                // written back as "42", and stored "abc" as "1".
                int.TryParse(FB.linivar(Sectie, naam, "0"), out n);
                // Invariant culture writes plain digits, so the next TryParse reads them back the
                // same way on any regional setting.
                FB.winivar(Sectie, naam, (n + 1).ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The key is built from via, so each route gets its own counter. Example: via "Menu"
        /// counts under "LicentieGeopendVia_Menu". A null or empty via counts under
        /// "LicentieGeopendVia_".
        /// </summary>
        public static void LicentieGeopendVia(string via) { Tel("LicentieGeopendVia_" + via); }

        /// <summary>Legt vast wanneer de tellers van deze sessie zijn afgesloten.</summary>
        public static void UploadOnExit()
        {
            // The "s" format writes a sortable local timestamp (year-month-day, T,
            // hours:minutes:seconds) with no zone. Each session overwrites the previous value.
            try { FB.winivar(Sectie, "LaatsteSessie", DateTime.Now.ToString("s", CultureInfo.InvariantCulture)); } catch (Exception) { }
        }

        /// <summary>Tellers van eerdere sessies blijven staan; er is niets te versturen.</summary>
        public static void MaybeUploadStale() { }

        /// <summary>
        /// From here on, each method bumps only the counter named after itself.
        /// </summary>
        public static void Afgedrukt() { Tel(); }
        public static void BriefpapierToegepast() { Tel(); }
        public static void DemoOpened() { Tel(); }
        public static void EditorBeeldWissel() { Tel(); }
        public static void EditorObjectMove() { Tel(); }
        public static void EditorObjectWeg() { Tel(); }
        public static void EditorWoord() { Tel(); }
        public static void ImageAdded() { Tel(); }
        public static void InvulveldGeplaatst() { Tel(); }
        public static void LhHintClicked() { Tel(); }
        public static void OcrGebruikt() { Tel(); }
        public static void OndertekenGeenCert() { Tel(); }
        public static void PageRemovedEen() { Tel(); }
        public static void PdfOpened() { Tel(); }
        public static void PdfSaved() { Tel(); }
        public static void PdfSavedAs() { Tel(); }
        public static void PresetStampAdded() { Tel(); }
        public static void ScanVermenigvuldigd() { Tel(); }
        public static void ShellNaarKlassiek() { Tel(); }
        public static void ShellNaarNieuw() { Tel(); }
        public static void SigPracticeStarted() { Tel(); }
        public static void SignToolOpened() { Tel(); }
        public static void SignatureAdded() { Tel(); }
        public static void StartLetterhead() { Tel(); }
        public static void StartOpenExample() { Tel(); }
        public static void StartOpenOwn() { Tel(); }
        public static void StartOpenRecent() { Tel(); }
        public static void StartSigPractice() { Tel(); }
        public static void StempelGeplaatst() { Tel(); }
        public static void SymboolGeplaatst() { Tel(); }
        public static void TextAdded() { Tel(); }
        public static void TransparentSignatureMade() { Tel(); }
        public static void UpdateClicked() { Tel(); }
        public static void UpdateLater() { Tel(); }
        public static void UpdatePromptShown() { Tel(); }
        public static void ViewerOpened() { Tel(); }
        public static void WebcamFallbackUsed() { Tel(); }
        public static void WebcamPhotoUsed() { Tel(); }
        public static void WhiteoutAdded() { Tel(); }
        public static void WitVlakWeggehaald() { Tel(); }
    }
}
