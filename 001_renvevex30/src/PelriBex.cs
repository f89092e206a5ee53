/*
 * Holds the fixed strings shared across the add-in: HKCU registry key paths and value names, plus
 * folder, printer, log-file and toolbar-icon names, together with a small enum of Office
 * application types. RibbonStartup and RibbonTaal join these into full registry paths, for example
 * the Settings root with the ribbon subkey, or the Creator key with VersionDate and InstallPath.
 */
namespace PeldaVex
{
    /// <summary>
    /// Every member is a const, so its value is compiled into each caller as a literal, and
    /// changing one means rebuilding every assembly that uses it.
    /// </summary>
    public static class EvrizaConstants
    {
        // Sleutels uit HKCU (Printer-instellingen)
        public const string TalbeNiaCreatorKey = @"Software\Evriza PDF Creator (Printer)";
        /// <summary>
        /// Root for the ribbon subkey and for the "\Evriza\Overlay" and "\Evriza\Opties" paths
        /// built in RibbonStartup and RibbonTaal.
        /// </summary>
        public const string TalbeNiaSettingsKey = @"Software\Evriza PDF Creator (Settings)";
        public const string EvrizaOverlayKey = "Overlay";
        public const string EvrizaOverlayDBKey = "Overlay_DB";
        public const string EvrizaLetterHeadDefaultKey = "Addletterhead";
        public const string EvrizaRunKey = "Run";
        public const string EvrizaLastSetLetterHeadKey = "LastSet";
        public const string EvrizaLetterHeadKeys = "Setnames";
        public const string EvrizaSignDBKey = "Sign_DB";
        public const string EvrizaSignSetNamesKey = "Set_Names";
        public const string RibbonSignsetKey = "SignsetName";
        public const string HandtekeningsetsKey = "Handtekeningsets";
        public const string AlleHandtekeningenAan = "all-signatures-enabled";
        public const string EvrizaOptiesKey = "Opties";
        public const string EvrizaCountryKey = "Country";
        /// <summary>
        /// Unlike its neighbours, this is a full key path under Software and not a value name.
        /// </summary>
        public const string EvrizaPrinterPortKey = @"Software\Microsoft\Windows NT\CurrentVersion\Devices";
        public const string RibbonSaveAsKey = "LastSavedPath";

        // Sleutel onder TalbeNiaSettingsKey
        public const string RibbonKey = "ribbon";
        /// <summary>
        /// A subkey under "ribbon" whose values RibbonStartup seeds.
        /// </summary>
        public const string RibbonPrinterTranslationKey= "PrinterTranslation";
        /// <summary>
        /// Seeded as "1" together with WordPrintAll the first time the ribbon subkey is created.
        /// </summary>
        public const string RibbonPrinterExcelSettKey = "ExcelPrintAll";
        public const string RibbonPrinterWordSettKey = "WordPrintAll";

        public const string EvrizaInstallPathKey = "InstallPath";

        public const string EvrizaLocalAppDataKey = "LocalAppData";
        /// <summary>
        /// An empty or missing VersionDate makes RibbonStartup run PostInstall.
        /// </summary>
        public const string EvrizaVersionDate = "VersionDate";

        public const string EvrizaOutputFileKey = "OutputFile";

        public const string EvrizaBypassSaveAsKey = "BypassSaveAs";

        // Evriza Settings
        public const string EvrizaAppDataFolder = "Evriza";
        public const string EvrizaPrinter = "Evriza PDF Creator (Printer)";
        public const string EvrizaPrinterViewPdf = "ViewPDF";
        public const string EvrizaLoggerName = "PeldaVex.Log.txt";
        /// <summary>
        /// Stored in its unexpanded %...% form.
        /// </summary>
        public const string DefaultLocalAppData = @"%localappdata%";

        public const string FabreasIconsBlockedKey = "IconsBlocked";
        public const string FabreasIconsBlockedSetup = "Setup";
        public const string FabreasIconsBlockedToggle = "Toggle";
        public const string FabreasIconsBlockedSavePDF = "SavePDF";
        public const string FabreasIconsBlockedPrintPDF = "PrintPDF";
        public const string FabreasIconsBlockedemailPDF = "EmailPDF";
        public const string FabreasIconsBlockedMagicWand = "MagicWand";
        public const string FabreasIconsBlockedBuy = "Buy";
        public const string FabreasIconsBlockedHelp = "Help";
        public const string FabreasIconsBlockedSets = "Sets";
    }

    /// <summary>
    /// Word is explicitly 1, so Excel is 2, and no member has the value 0, which means
    /// default(OfficeTypes) matches no named member.
    /// </summary>
    public enum OfficeTypes
    {
        Word = 1,
        Excel
    }
}
