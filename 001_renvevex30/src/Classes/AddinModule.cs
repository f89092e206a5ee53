/*
 * Connects an Office host to ribbon button actions. OnConnection stores the host object on the
 * shared instance, as Word or else as Excel, and then runs ribbon startup. OnAction reads the
 * letterhead toggle and a per-host print setting from the current user's registry. It then routes
 * the pressed button name to a new TalbeNiaHandler.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using Microsoft.Win32;

namespace PeldaVex
{
    public class AddinModule
    {
        /// <summary>
        /// A single shared instance, created on first use of the type.
        /// </summary>
        public static AddinModule CurrentInstance { get; } = new AddinModule();

        public Microsoft.Office.Interop.Word._Application WordApp { get; set; }
        public Microsoft.Office.Interop.Excel._Application ExcelApp { get; set; }

        public AddinModule()
        {
        }

        /// <summary>
        /// De start die de host (Word of Excel) aanroept bij het laden: de toepassing vastleggen en de opstart draaien.
        /// </summary>
        public void OnConnection(object toepassing)
        {
            WordApp = toepassing as Microsoft.Office.Interop.Word._Application;
            // Excel is tried only when the Word cast fails, so at most one property is set; an
            // object of neither type leaves both null.
            ExcelApp = WordApp == null ? toepassing as Microsoft.Office.Interop.Excel._Application : null;
            RibbonStartup.EnsureInitialized();
        }

        /// <summary>
        /// Een knop van het lint (de namen van IconsBlocked, plus BeldeTix, SendReady en BradeTo) naar TalbeNiaHandler.
        /// </summary>
        public void OnAction(string knop)
        {
            // A fresh handler is built for each click, so no handler state carries over between
            // clicks.
            var handler = new TalbeNiaHandler();
            bool briefpapier = RibbonStartup.LeesLetterheadToggle();
            // A Word host reads the Word printer setting; any other case, including no host at
            // all, reads the Excel one.
            string alles = RegistryHelper.ReadValue<string>(Registry.CurrentUser, EvrizaConstants.TalbeNiaSettingsKey + "\\" + EvrizaConstants.RibbonKey,
                WordApp != null ? EvrizaConstants.RibbonPrinterWordSettKey : EvrizaConstants.RibbonPrinterExcelSettKey);
            // Only the exact string "0" turns this off; any other value, including null, counts as
            // on.
            bool allesAfdrukken = alles != "0";
            // A button name that matches no case does nothing.
            switch (knop)
            {
                case EvrizaConstants.FabreasIconsBlockedemailPDF: handler.EvrizaEmailHandler(briefpapier, allesAfdrukken); break;
                case EvrizaConstants.FabreasIconsBlockedSavePDF: handler.EvrizaFolderHandler(briefpapier, allesAfdrukken); break;
                case EvrizaConstants.FabreasIconsBlockedPrintPDF: handler.EvrizaPrintHandler(briefpapier, allesAfdrukken); break;
                case EvrizaConstants.FabreasIconsBlockedMagicWand: handler.EvrizaMagicWandHandler(briefpapier, allesAfdrukken); break;
                case EvrizaConstants.FabreasIconsBlockedSetup: handler.EvrizaSettingsHandler(); break;
                case EvrizaConstants.FabreasIconsBlockedHelp: handler.EvrizaHelpsHandler(); break;
                case EvrizaConstants.FabreasIconsBlockedBuy: handler.EvrizaBuyHandler(); break;
                case EvrizaConstants.FabreasIconsBlockedSets: handler.RensaRioHandler(); break;
                case "BeldeTix": handler.EvrizaSignatureSetsHandler(); break;
                case "SendReady": handler.EvrizaSendReadyHandler(); break;
                case "BradeTo": handler.BradeToHandler(""); break;
            }
        }
    }
}
