/*
 * Prints the active Word document or Excel workbook to the "Evriza PDF Creator (Printer)" as a
 * temp PDF, waits until that file exists and can be opened exclusively, then runs Evriza.exe
 * hidden with a mode switch (/e, /f, /m or /p), a toggle switch and an optional signature-set
 * switch. Each action stores the printer's BypassSaveAs, OutputFile and ViewPDF registry values in
 * fields first and writes them back in a finally block, which also deletes the temp PDF, so the
 * order is backup, create, execute, optional save dialog, restore. _strSavedTempFileName is the
 * state that document creation, the command line, the save dialog and cleanup share. Other methods
 * keep the chosen letterhead and signature set under HKCU and start helper executables from the
 * install path.
 */
using PeldaVex;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Word = Microsoft.Office.Interop.Word;
using System.Windows.Forms;

namespace PeldaVex
{
    /// <summary>
    /// Holds per-action state in fields, so one instance serves one action at a time; a second
    /// action started before the first restores would overwrite the backed-up registry values.
    /// </summary>
    public class TalbeNiaHandler
    {
        #region Member Variables

        /// <summary>
        /// Temp PDF path built by CreateEvrizaDocument, quoted into the Evriza.exe command, offered
        /// by SaveAsPDFfile and deleted by RestoreEvrizaRegistry; it keeps the last path until the
        /// next document is created.
        /// </summary>
        string _strSavedTempFileName;
        /// <summary>
        /// These three hold the printer registry values read by the latest BackupEvrizaRegistry
        /// call and are written back unchanged by RestoreEvrizaRegistry, including a null read.
        /// </summary>
        string _strBkpByPassValue;
        string _strBkpOutputFileValue;
        string _strBkpViewPDFValue;

        #endregion

        #region Constructor

        public TalbeNiaHandler()
        {
            _strSavedTempFileName = string.Empty;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// E-mail mode (/e). The result of ExecuteShellCommand is not checked. There is no catch
        /// here, so an exception from inside the try reaches the caller, but only after the finally
        /// has restored the registry and removed the temp PDF.
        /// </summary>
        public void EvrizaEmailHandler(bool bToggleState , bool bPrintAll = true)
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            BackupEvrizaRegistry();
            try
            {
                if (CreateEvrizaDocument(bPrintAll))
                {
                    // Example: temp path C:\L\temp\Report.pdf, toggle on, set "A" gives
                    // "\"C:\L\temp\Report.pdf\" /e /o /a+ /SignSetid=\"A\""; the toggle part has
                    // no leading space because " /o " already ends with one.
                    String strCommand = "\"" + _strSavedTempFileName + "\"" + " /e /o " +  GetToggleCommand(bToggleState) + GetSignSetCommand();
                    ExecuteShellCommand(strCommand);
                }
            }
            finally
            {
                RestoreEvrizaRegistry();
            }
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
        }

        /// <summary>
        /// Folder mode (/f). The save dialog is shown only when Evriza.exe was started and has
        /// exited, and it has to run inside the try, because the finally deletes the temp PDF it
        /// copies from.
        /// </summary>
        public void EvrizaFolderHandler(bool bToggleState, bool bPrintAll = true)
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");

            BackupEvrizaRegistry();
            try
            {
                if (CreateEvrizaDocument(bPrintAll))
                {
                    String strCommand = "\"" + _strSavedTempFileName + "\"" + " /f /o " + GetToggleCommand(bToggleState) + GetSignSetCommand();

                    if (ExecuteShellCommand(strCommand))
                    {
                        SaveAsPDFfile();
                    }
                }
            }
            finally
            {
                RestoreEvrizaRegistry();
            }
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
        }

        // Laatst gekozen letterhead set
        public void SetLastLetterheadSetReg(string value)
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            // Stores the chosen letterhead set as LastSet under the Settings\Evriza\Run key;
            // GetLastLetterheadSetFromReg reads the same value back.
            RegistryHelper.WriteValue(Registry.CurrentUser,"Software\\Evriza PDF Creator (Settings)\\Evriza\\Run", "LastSet", value);
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
        }

        public string GetLastLetterheadSetFromReg()
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            string value = RegistryHelper.ReadValue<string>(Registry.CurrentUser, "Software\\Evriza PDF Creator (Settings)\\Evriza\\Run", "LastSet");
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
            return value;
        }

        #region v3-hulpprogrammas

        // Letterhead set kiezen in RensaRio.exe (start Evriza_Setup als terugval)
        public void RensaRioHandler()
        {
            // RensaRio.exe is tried first and Evriza_Setup.exe only if it is not found in the
            // install folder.
            StartHulpprogramma("RensaRio.exe", "Evriza_Setup.exe");
        }

        // Handtekeningsets beheren in BeldeTix.exe
        public void EvrizaSignatureSetsHandler()
        {
            StartHulpprogramma("BeldeTix.exe", null);
        }

        // SendReady starten
        public void EvrizaSendReadyHandler()
        {
            StartHulpprogramma("Evriza_SendReady.exe", null);
        }

        // Dashboard starten met optionele argumenten
        public void BradeToHandler(string argumenten)
        {
            // argumenten is passed to the process exactly as given, so the caller must quote any
            // argument that contains spaces.
            StartHulpprogramma("BradeTo.exe", null, argumenten);
        }

        // SendReady starten met optionele argumenten
        public void EvrizaSendReadyHandler(string argumenten)
        {
            StartHulpprogramma("Evriza_SendReady.exe", null, argumenten);
        }

        // Start exeNaam (onder InstallPath); valt terug op terugvalExe. argumenten optioneel.
        private void StartHulpprogramma(string exeNaam, string terugvalExe, string argumenten = "")
        {
            try
            {
                // Without an InstallPath value the method returns at once, and nothing is logged.
                string installPad = RegistryHelper.ReadValue<string>(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "InstallPath");
                if (string.IsNullOrEmpty(installPad)) return;
                // Candidates are tried in order, primary then fallback; a null fallback is skipped
                // by the check below, so passing null means there is no fallback.
                foreach (string kandidaat in new string[] { exeNaam, terugvalExe })
                {
                    if (string.IsNullOrEmpty(kandidaat)) continue;
                    string volledigPad = Path.Combine(installPad, kandidaat);
                    if (File.Exists(volledigPad))
                    {
                        // UseShellExecute is false, so the file is started directly as an
                        // executable; a null argument string becomes empty. Only the first
                        // candidate found is started.
                        Process.Start(new ProcessStartInfo(volledigPad) { UseShellExecute = false, Arguments = argumenten ?? "" });
                        return;
                    }
                }
                // Reached only when no candidate exists on disk; the warning names the primary
                // executable even when a fallback was also tried.
                Logger.GetLogger(typeof(TalbeNiaHandler)).Warn(exeNaam + " niet gevonden in " + installPad);
            }
            catch (Exception ex)
            {
                // Any failure, such as a registry or process-start error, is logged and swallowed,
                // so ribbon callers never see an exception from here.
                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("starten van " + exeNaam + " mislukt", ex);
            }
        }

        // Handtekeningsets uit de registry, gesorteerd; eerste item is 'all-signatures-enabled'
        public string[] GetSignatureSetsFromRegistry()
        {
            // The list is built so that the sentinel "all-signatures-enabled" always comes first,
            // followed by the real set names in sorted order.
            List<string> sets = new List<string>();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evriza PDF Creator (Settings)\\Evriza\\Handtekeningsets"))
                {
                    // A missing Handtekeningsets key leaves the list empty, so the result is just
                    // the sentinel.
                    if (key != null)
                        foreach (string naam in key.GetSubKeyNames())
                            if (!string.Equals(naam, "all-signatures-enabled", StringComparison.OrdinalIgnoreCase))
                                sets.Add(naam);
                }
                // Example: subkeys "beta", "Alpha", "ALL-SIGNATURES-ENABLED" become
                // ["all-signatures-enabled", "Alpha", "beta"]; sorting ignores case under the
                // current culture.
                sets.Sort(StringComparer.CurrentCultureIgnoreCase);
                sets.Insert(0, "all-signatures-enabled");
            }
            catch (Exception ex)
            {
                // If the exception happens before the Insert, the array returned may be partial
                // and lack the sentinel.
                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("lezen handtekeningsets mislukt", ex);
            }
            return sets.ToArray();
        }

        // Geselecteerde handtekeningset
        public void SetLastSignatureSetReg(string value)
        {
            // A null selection is stored as an empty string, which makes GetSignSetCommand leave
            // out the /SignSetid switch.
            RegistryHelper.WriteValue(Registry.CurrentUser, "Software\\Evriza PDF Creator (Settings)\\ribbon", "SignsetName", value ?? "");
        }

        public string GetLastSignatureSetReg()
        {
            // Only a missing value (null) falls back to the sentinel; a stored empty string is
            // returned as is.
            return RegistryHelper.ReadValue<string>(Registry.CurrentUser, "Software\\Evriza PDF Creator (Settings)\\ribbon", "SignsetName") ?? "all-signatures-enabled";
        }

        // /SignSetid="<setnaam>" als er een set is gekozen
        private string GetSignSetCommand()
        {
            string signSet = GetLastSignatureSetReg();
            // Example: set "Sales" gives " /SignSetid=\"Sales\"", and the sentinel is passed the
            // same way; an empty name gives "". The leading space separates it from the toggle
            // switch.
            return string.IsNullOrEmpty(signSet) ? "" : " /SignSetid=\"" + signSet + "\"";
        }

        // Beschikbare letterhead-sets uit de registry; 'Default' eerst
        public string[] GetLetterheadSetsFromRegistry()
        {
            // Index 0 is always the translated "Default" label; the loop below only appends after
            // it.
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            List<string> sets = new List<string>();
            sets.Add(RibbonTaal.Vertaal("DNDDEFAULT", "Default"));
            const string overlayKey = "Software\\Evriza PDF Creator (Settings)\\Evriza\\Overlay_DB";
            // Read as object and converted, so a non-string registry value still compares as text;
            // a missing value becomes "" and the trim removes stray spaces.
            string defaultSetVal = Convert.ToString(RegistryHelper.ReadValue<object>(Registry.CurrentUser, overlayKey, "Standaard_set") ?? "").Trim();
            // Names come back in whatever order RegistryHelper.GetSubKeySortValueNames returns
            // them; this method does not sort them again.
            foreach (string setName in RegistryHelper.GetSubKeySortValueNames(Registry.CurrentUser, overlayKey + "\\Setnames"))
            {
                // The set registered as Standaard_set is skipped because the Default entry at
                // index 0 already stands for it. An empty Standaard_set skips nothing.
                if (defaultSetVal.Length > 0 && string.Equals(setName, defaultSetVal, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A set whose name equals the translated Default label, ignoring case, is also
                // dropped so the label appears only once.
                if (!string.Equals(setName, sets[0], StringComparison.OrdinalIgnoreCase))
                {
                    sets.Add(setName);
                }
            }
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
            return sets.ToArray();
        }

        #endregion

        /// <summary>
        /// Magic-wand mode (/m). Unlike the folder handler, it offers the save dialog even when
        /// ExecuteShellCommand returns false, and it logs and swallows exceptions instead of
        /// passing them on.
        /// </summary>
        public void EvrizaMagicWandHandler(bool bToggleState , bool bPrintAll = true)
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            BackupEvrizaRegistry();
            try
            {
                if (CreateEvrizaDocument(bPrintAll))
                {
                    String strCommand = "\"" + _strSavedTempFileName + "\"" + " /m /o " + GetToggleCommand(bToggleState) + GetSignSetCommand();
                    ExecuteShellCommand(strCommand);
                    SaveAsPDFfile();
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("exception occured in Peldavex : ",ex);
            }
            finally
            {
                RestoreEvrizaRegistry();
            }
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
        }

        /// <summary>
        /// Print mode (/p); the same backup, create, execute and restore sequence, with exceptions
        /// logged and swallowed.
        /// </summary>
        public void EvrizaPrintHandler(bool bToggleState, bool bPrintAll = true)
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            BackupEvrizaRegistry();
            try
            {
                if (CreateEvrizaDocument(bPrintAll))
                {
                    String strCommand = "\"" + _strSavedTempFileName + "\"" + " /p /o " + GetToggleCommand(bToggleState) + GetSignSetCommand();
                    ExecuteShellCommand(strCommand);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("exception occured in Peldavex : ",ex);
            }
            finally
            {
                RestoreEvrizaRegistry();
            }
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
        }

        /// <summary>
        /// Starts Evriza.exe with only " /s" and no document. The backup and restore still run, so
        /// the restore also deletes a temp PDF left from an earlier action.
        /// </summary>
        public void EvrizaSettingsHandler()
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            BackupEvrizaRegistry();
            try
            {
                String strCommand =  " /s" ;
                ExecuteShellCommand(strCommand);

            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("exception occured in Peldavex : ",ex);
            }
            finally
            {
                RestoreEvrizaRegistry();
            }
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
            return;
           
        }

        #endregion

        #region Document Creation 

        /// <summary>
        /// Word is checked first and wins when both hosts are set. Returns false if anything in the
        /// try throws; otherwise it returns the result of waiting up to 60 seconds for the PDF.
        /// When no host application or Excel printer is available, nothing is printed, but the wait
        /// still polls the previous temp path until it times out.
        /// </summary>
        bool CreateEvrizaDocument(bool bPrintAll = true)
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            try
            {
                if (AddinModule.CurrentInstance != null)
                {

                    if (AddinModule.CurrentInstance.WordApp != null)
                    {
                        Word._Application app = AddinModule.CurrentInstance.WordApp as Word._Application;

                        // BypassSaveAs, OutputFile and ViewPDF are all written before PrintOut so
                        // they are in place when the job is printed; RestoreEvrizaRegistry puts
                        // back the backed-up values afterwards.
                        RegistryHelper.WriteValue(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "BypassSaveAs", "1");

                        string _strPrinterDir = RegistryHelper.ReadValue<string>(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "LocalAppData");
                        // An unset LocalAppData value falls back to the user's %localappdata%
                        // folder.
                        if (string.IsNullOrEmpty(_strPrinterDir))
                        {
                            _strPrinterDir = Environment.ExpandEnvironmentVariables("%localappdata%");
                        }

                        // Example: C:\Docs\Report.docx gives Report.pdf. A FullName whose name
                        // part is empty, such as ".docx", gives ".docx.pdf" from the branch below.
                        string _strFileName = Path.GetFileNameWithoutExtension(app.ActiveDocument.FullName);
                        if (string.IsNullOrEmpty(_strFileName))
                        {
                            _strFileName = app.ActiveDocument.FullName + ".pdf";
                        }
                        else
                        {
                            _strFileName = _strFileName + ".pdf";
                        }

                        // Example result: <LocalAppData>\temp\Report.pdf. The same path is stored
                        // in the field, so later steps use exactly this file.
                        _strPrinterDir = Path.Combine(_strPrinterDir, "temp", _strFileName);
                        _strSavedTempFileName = _strPrinterDir;

                        Logger.GetLogger(typeof(TalbeNiaHandler)).Info("Saving the word document to " + _strSavedTempFileName);
                        // A stale file from an earlier run is deleted first; otherwise WachtOpPdf
                        // could return true at once on the old PDF.
                        if (File.Exists(_strSavedTempFileName))
                        {
                            File.Delete(_strSavedTempFileName);
                        }
                        RegistryHelper.WriteValue(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "OutputFile", _strPrinterDir);
                        RegistryHelper.WriteValue(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "ViewPDF", "0");

                        // The current Word printer is saved so it can be restored once PrintOut
                        // returns.
                        string strActivePrinter = app.ActivePrinter as string;

                        Logger.GetLogger(typeof(TalbeNiaHandler)).Warn("Current Active Printer == " + strActivePrinter);

                        // Word gets the bare printer name, while the Excel branch needs the
                        // "<name> on <port>" form built by GetEvrizaPrinterName.
                        app.ActivePrinter = "Evriza PDF Creator (Printer)";

                        Logger.GetLogger(typeof(TalbeNiaHandler)).Warn("Setting Active Printer == Evriza PDF Creator (Printer)");

                        // The whole document is printed by default; bPrintAll false switches to
                        // the current page only.
                        object oRange = Microsoft.Office.Interop.Word.WdPrintOutRange.wdPrintAllDocument;
                        object oMissing = Type.Missing;

                        if (!bPrintAll)
                        {
                            oRange = Microsoft.Office.Interop.Word.WdPrintOutRange.wdPrintCurrentPage;
                        }

                        // The first argument is Word's Background flag; false makes the call wait
                        // until Word has finished sending the job instead of printing in the
                        // background.
                        app.PrintOut(false, oMissing, oRange, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing);
                        
                        // Reached only when PrintOut returned normally; an exception skips this
                        // reset and goes to the outer catch, which returns false.
                        app.ActivePrinter = strActivePrinter;
                        Logger.GetLogger(typeof(TalbeNiaHandler)).Warn("Resetting Active Printer back to == " + strActivePrinter);
                    }
                    else if (AddinModule.CurrentInstance.ExcelApp != null)
                    {
                        Microsoft.Office.Interop.Excel._Application oXL = AddinModule.CurrentInstance.ExcelApp;

                        RegistryHelper.WriteValue(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "BypassSaveAs", "1");

                        string _strPrinterDir = RegistryHelper.ReadValue<string>(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "LocalAppData");
                        if (string.IsNullOrEmpty(_strPrinterDir))
                        {
                            _strPrinterDir = Environment.ExpandEnvironmentVariables("%localappdata%");
                        }
                        
                        string _strFileName = Path.GetFileNameWithoutExtension(oXL.ActiveWorkbook.FullName);
                        if (string.IsNullOrEmpty(_strFileName))
                        {
                            _strFileName = oXL.ActiveWorkbook.FullName + ".pdf";
                        }
                        else
                        {
                           _strFileName = _strFileName + ".pdf";
                        }

                        _strPrinterDir = Path.Combine(_strPrinterDir, "temp", _strFileName);
                        _strSavedTempFileName = _strPrinterDir;

                        if (File.Exists(_strSavedTempFileName))
                        {
                            File.Delete(_strSavedTempFileName);
                        }

                        Logger.GetLogger(typeof(TalbeNiaHandler)).Info("Saving the excel sheet to " + _strSavedTempFileName);
                        RegistryHelper.WriteValue(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "OutputFile", _strPrinterDir);
                        RegistryHelper.WriteValue(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "ViewPDF", "0");

                        // An empty name means the printer has no entry under the Devices key; then
                        // this branch prints nothing and the method still waits for the PDF.
                        string strActivePrinterEvriza = GetEvrizaPrinterName();
                        if (!string.IsNullOrEmpty(strActivePrinterEvriza))
                        {
                            string strOldActivePrinter = string.Empty;
                            try
                            {
                                // Reading the old printer has its own try, so a failure here
                                // leaves strOldActivePrinter empty and still lets printing go
                                // ahead.
                                strOldActivePrinter = oXL.ActivePrinter as string;
                                Logger.GetLogger(typeof(TalbeNiaHandler)).Warn("Back up the Active printer == " + strOldActivePrinter);    
                            }
                            catch (Exception ex)
                            {
                                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("exception occured in Peldavex : ", ex);
                            }
                            bool bPrintError = false;
                            try
                            {
                                // Switching Excel's active printer can fail, for example when the
                                // name does not match what Excel expects; any exception in this
                                // block sets bPrintError for the retry below.
                                oXL.ActivePrinter = strActivePrinterEvriza;
                                Logger.GetLogger(typeof(TalbeNiaHandler)).Warn("Setting the  Active printer == " + strActivePrinterEvriza);
                                if (bPrintAll)
                                {
                                    oXL.ActiveWorkbook.PrintOut(System.Type.Missing,
                                        System.Type.Missing,
                                        System.Type.Missing,
                                        System.Type.Missing,
                                        System.Type.Missing,
                                        System.Type.Missing,
                                        System.Type.Missing,
                                        System.Type.Missing);
                                }
                                else
                                {
                                    (oXL.ActiveSheet as Worksheet).PrintOut(System.Type.Missing,
                                                        System.Type.Missing,
                                                        System.Type.Missing,
                                                        System.Type.Missing,
                                                        System.Type.Missing,
                                                        System.Type.Missing,
                                                        System.Type.Missing,
                                                        System.Type.Missing);
                                }
                                bPrintError = false;
                            }
                            catch (Exception ex)
                            {
                                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("Error Occur during the Excel printer job trying to recover the job : ", ex);
                                // Sets the flag so the next block retries once, passing the
                                // printer by name instead of through ActivePrinter.
                                bPrintError = true; 
                            }
                            try
                            {
                                if (bPrintError)
                                {
                                    if (bPrintAll)
                                    {
                                        // The fifth PrintOut argument is ActivePrinter, so this
                                        // retry sends the job to the PDF printer without changing
                                        // Excel's default printer first.
                                        oXL.ActiveWorkbook.PrintOut(System.Type.Missing,
                                            System.Type.Missing,
                                            System.Type.Missing,
                                            System.Type.Missing,
                                            strActivePrinterEvriza,
                                            System.Type.Missing,
                                            System.Type.Missing,
                                            System.Type.Missing);
                                    }
                                    else
                                    {
                                        (oXL.ActiveSheet as Worksheet).PrintOut(System.Type.Missing,
                                            System.Type.Missing,
                                            System.Type.Missing,
                                            System.Type.Missing,
                                            strActivePrinterEvriza,
                                            System.Type.Missing,
                                            System.Type.Missing,
                                            System.Type.Missing);
                                    }

                                    Logger.GetLogger(typeof(TalbeNiaHandler)).Warn("Print Error recovered");

                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("Error Occur during the Excel printer job . Not able to recover the failure : ", ex);
                            }
                            try
                            {
                                // The old printer is put back only if it was read successfully; a
                                // failure here is logged and does not change the result.
                                if (!string.IsNullOrEmpty(strOldActivePrinter))
                                {
                                    oXL.ActivePrinter = strOldActivePrinter;
                                    Logger.GetLogger(typeof(TalbeNiaHandler)).Warn("Resetting Active Printer back to == " + strOldActivePrinter);    
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("exception occured in Peldavex : ", ex);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception from either branch ends the method with false and skips the wait
                // for the PDF.
                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("exception occured in Peldavex : ",ex);
                    return false;
            }
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
            // Waits up to 60 seconds; callers launch Evriza.exe only when the PDF is present and
            // no longer locked.
            if (!WachtOpPdf(_strSavedTempFileName, 60))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Polls every 250 ms until the deadline, about 240 checks for 60 seconds. An exclusive
        /// open (FileShare.None) succeeds only when no other handle is open, so true means the file
        /// exists and its writer has closed it. IO and access errors are treated as "not ready yet"
        /// and retried; timing out returns false.
        /// </summary>
        private static bool WachtOpPdf(string pad, int seconden)
        {
            DateTime eindtijd = DateTime.Now.AddSeconds(seconden);
            while (DateTime.Now < eindtijd)
            {
                try
                {
                    if (File.Exists(pad))
                    {
                        using (FileStream fs = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            return true;
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                System.Threading.Thread.Sleep(250);
            }
            return false;
        }

        #endregion
        #region Registry and Evriza Invocation command

        /// <summary>
        /// Must run before CreateEvrizaDocument overwrites these three values; each call replaces
        /// the previous backup.
        /// </summary>
        private void BackupEvrizaRegistry()
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");

            _strBkpByPassValue = RegistryHelper.ReadValue<string>(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "BypassSaveAs");
            _strBkpOutputFileValue = RegistryHelper.ReadValue<string>(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "OutputFile");
            _strBkpViewPDFValue = RegistryHelper.ReadValue<string>(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "ViewPDF");
    
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
        }

        /// <summary>
        /// Runs from every handler's finally, so the printer settings are restored even after a
        /// failure.
        /// </summary>
        private void RestoreEvrizaRegistry()
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");

             RegistryHelper.WriteValue(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "BypassSaveAs", _strBkpByPassValue);
             RegistryHelper.WriteValue(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "OutputFile", _strBkpOutputFileValue);
             RegistryHelper.WriteValue(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "ViewPDF", _strBkpViewPDFValue);

             // Removing the temp PDF here means any copy to a user folder (SaveAsPDFfile) has to
             // happen before this point.
             if (File.Exists(_strSavedTempFileName))
             {
                 File.Delete(_strSavedTempFileName);
             }

            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
        }

        /// <summary>
        /// Returns true when Evriza.exe was started and has exited, whatever its exit code; it
        /// returns false when no folder is known or starting it throws.
        /// </summary>
        private bool ExecuteShellCommand(String strCommand)
        {

            try
            {
                // Uses the printer's InstallPath, or the add-in's own base directory when that
                // value is not set.
                string _installDir = RegistryHelper.ReadValue<string>(Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "InstallPath");
                if (string.IsNullOrEmpty(_installDir))
                {
                    _installDir = AppDomain.CurrentDomain.BaseDirectory;
                }
                if (!string.IsNullOrEmpty(_installDir))
                {

                    ProcessStartInfo pi = new ProcessStartInfo();

                    // Hidden window and CreateNoWindow keep a console from flashing; the real UI,
                    // if any, comes from Evriza.exe itself.
                    pi.WindowStyle = ProcessWindowStyle.Hidden;
                    pi.FileName = Path.Combine(_installDir, "Evriza.exe");
                    pi.CreateNoWindow = true;

                    pi.Arguments = strCommand;
                    Process p = new Process();

                    p.StartInfo = pi;
                    p.Start();
                    // Blocks the calling thread until Evriza.exe exits, so the save dialog and the
                    // registry restore that follow always run after it has finished with the temp
                    // PDF.
                    p.WaitForExit();

                    return true;
                }
                else
                {
                    // The user is also shown a message box, besides the log entry, when no install
                    // folder could be determined.
                    MessageBox.Show("Error in reading Evriza PDF Creator (Printer) Registry values");
                    Logger.GetLogger(typeof(TalbeNiaHandler)).Fatal("Error in reading Evriza PDF Creator (Printer) Registry values");
                    Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("exception occured in Peldavex : ",ex);
                    Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
                return false;
            }
        }

        /// <summary>
        /// Maps the toggle to Evriza.exe's switch: true gives "/a+", false gives "/a-".
        /// </summary>
        private string GetToggleCommand(bool bToggleState)
        {
            if (!bToggleState)
            {
                return "/a-";
            }

            return "/a+";

        }

        #endregion

        #region Saving pdf to disk operations
        /// <summary>
        /// Offers the temp PDF under its own file name in the last used folder, or in My Documents
        /// when none is stored. Cancelling copies nothing, and errors are logged and swallowed.
        /// </summary>
        private void SaveAsPDFfile()
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            try
            {
                string _strLastSavedPath = RegistryHelper.ReadValue<string>(Registry.CurrentUser, "Software\\Evriza PDF Creator (Settings)\\ribbon", "LastSavedPath");
                if (string.IsNullOrEmpty(_strLastSavedPath))
                {
                    _strLastSavedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "pdf Files (*.pdf)|*.pdf";
                saveFileDialog.FilterIndex = 1;
                saveFileDialog.InitialDirectory = _strLastSavedPath;
                saveFileDialog.FileName = Path.GetFileName(_strSavedTempFileName);

                DialogResult result = saveFileDialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    _strLastSavedPath = saveFileDialog.FileName;
                    // An existing file at the chosen path is overwritten. The directory, not the
                    // full path, is stored so the next dialog opens in the same folder.
                    File.Copy(_strSavedTempFileName, _strLastSavedPath, true);
                    RegistryHelper.WriteValue(Registry.CurrentUser, "Software\\Evriza PDF Creator (Settings)\\ribbon", "LastSavedPath", Path.GetDirectoryName(_strLastSavedPath));
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("exception occured in Peldavex : ",ex);
            }
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
        }

        /// <summary>
        /// Builds the name in the form Excel uses for ActivePrinter: the Windows Devices value (for
        /// example "winspool,Ne03:") supplies the port, giving "Evriza PDF Creator (Printer) on
        /// Ne03:". The connector word may be replaced by a translation. Returns empty when the
        /// printer has no Devices entry.
        /// </summary>
        private string GetEvrizaPrinterName()
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            var strDevices = RegistryHelper.ReadValue<string>(Registry.CurrentUser, "Software\\Microsoft\\Windows NT\\CurrentVersion\\Devices", "Evriza PDF Creator (Printer)");
            if (!string.IsNullOrEmpty(strDevices))
            {
                // Takes the first "Ne<digits>:" match, ignoring case; without a match the port is
                // empty and the name ends with the connector.
                string strPort = System.Text.RegularExpressions.Regex.Match(strDevices, @"(Ne\d+:)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value;

                Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
                // " on " is the default connector, used when no translation is found for Excel's
                // country code.
                string strActiveTrans = " on ";
                GetActivePrinterTranslation(ref strActiveTrans);

                return "Evriza PDF Creator (Printer)" + strActiveTrans + strPort;
            }
            else
            {
                Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
                return String.Empty;
            }
        }

        /// <summary>
        /// Looks up the connector word between printer and port for the Excel host's country code,
        /// padded to three digits (1 becomes "001", 31 becomes "031"), under
        /// ribbon\PrinterTranslation. A value found replaces the argument with one space added on
        /// each side, so "auf" becomes " auf "; otherwise the argument keeps its value.
        /// </summary>
        private void GetActivePrinterTranslation(ref string strActiveTrans)
        {

            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
            string strExcelTrans = string.Empty;
            if (AddinModule.CurrentInstance.ExcelApp != null)
            {
                string strCountryCode = (AddinModule.CurrentInstance.ExcelApp.Application as Microsoft.Office.Interop.Excel._Application)
                    .get_International(XlApplicationInternational.xlCountryCode)
                    .ToString().PadLeft(3, '0');
                Logger.GetLogger(typeof(TalbeNiaHandler)).Warn("Excel Current Country code is == " + strCountryCode);
               

                strExcelTrans = RegistryHelper.ReadValue<string>(Registry.CurrentUser,"Software\\Evriza PDF Creator (Settings)\\ribbon\\PrinterTranslation", strCountryCode);
            }

            if (!string.IsNullOrEmpty(strExcelTrans))
            {
                strActiveTrans = strExcelTrans;
                strActiveTrans = strActiveTrans.PadLeft(strActiveTrans.Length + 1);
                strActiveTrans = strActiveTrans.PadRight(strActiveTrans.Length + 1);
            }
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
        }

        #endregion

        #region Evriza FAQ / help links
        /// <summary>
        /// Runs Evriza.exe with "/faq-ribbon" and no document; the backup and restore around it run
        /// as in the other handlers.
        /// </summary>
        public void EvrizaHelpsHandler()
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            BackupEvrizaRegistry();
            try
            {
                String strCommand = "/faq-ribbon";
                ExecuteShellCommand(strCommand);

            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("exception occured in Peldavex : ", ex);
            }
            finally
            {
                RestoreEvrizaRegistry();
            }
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
            return;
        }

        /// <summary>
        /// Runs Evriza.exe with "/buy" and no document; exceptions are logged and swallowed, and
        /// the registry is restored in the finally.
        /// </summary>
        public void EvrizaBuyHandler()
        {
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("starting");
            BackupEvrizaRegistry();
            try
            {
                String strCommand = "/buy";
                ExecuteShellCommand(strCommand);

            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(TalbeNiaHandler)).Error("exception occured in Peldavex : ", ex);
            }
            finally
            {
                RestoreEvrizaRegistry();
            }
            Logger.GetLogger(typeof(TalbeNiaHandler)).Info("finishing");
        }

        #endregion
    }
}
