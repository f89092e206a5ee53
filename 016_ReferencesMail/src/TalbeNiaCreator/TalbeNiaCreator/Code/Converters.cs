/*
 * Converts Office documents, images and PDFs into PDF files in a per-user temp folder and tells
 * the caller where the result is. Detect sorts a file by extension into a one-character type code
 * that picks the converter to run. The MS_ methods drive Word, Excel or PowerPoint over COM and
 * export directly. PD_Doc and PD_Xls instead print through a virtual PDF printer whose output path
 * and prompts they switch in the registry and restore afterwards. When a converter catches an
 * error it returns the unchanged input path, and most record the reason in the shared LaatsteFout.
 */
using DebenuPDFLibraryDLL1611;
using TalbeNia;
using ObneVio;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Word;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
namespace Evriza
{
    /// <summary>
    /// Stateless apart from LaatsteFout, which every failing converter except image overwrites and
    /// nothing shown resets, so it keeps the last error even after later successes.
    /// </summary>
    class Converters
    {
        /// <summary>
        /// Bewaar de laatst gevonden fout zodat de aanroeper een nuttig resultaat kan terugmelden.
        /// </summary>
        public static string LaatsteFout = "";
        /// <summary>
        /// Builds the text as exception type name, colon, message, then appends the inner message
        /// after " | " when it adds something new. For example a COMException whose inner message
        /// repeats its own gives just "COMException: text".
        /// </summary>
        private static void Onthoud(Exception e)
        {
            try
            {
                LaatsteFout = e.GetType().Name + ": " + e.Message;
                // An identical inner message is skipped so the same text does not appear twice.
                if (e.InnerException != null && e.InnerException.Message != e.Message)
                    LaatsteFout += " | " + e.InnerException.Message;
            }
            catch { LaatsteFout = "?"; }
        }

        /// <summary>
        /// Maps any input to a same-named .pdf in the per-user temp folder under
        /// LocalApplicationData. For example C:\docs\jaar.docx becomes ...\temp\jaar.pdf, and an
        /// extensionless name like notes becomes notes.pdf. Two inputs with the same file name in
        /// different folders therefore share one output path.
        /// </summary>
        public static string Temp_PDF_Name(string filename)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(filename);
            String bestand = fi.Name;
            String extensie = fi.Extension;
            // Without this branch an empty extension would reach string.Replace, which rejects an
            // empty search string.
            String pdf_bestand = extensie.Length == 0 ? bestand + ".pdf" : bestand.Replace(extensie, ".pdf");
            // Temp-map is per gebruiker
            string outpdf = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Evriza", "temp", pdf_bestand);
            return outpdf;
        }
        /// <summary>
        /// Controleert het type van het bestand
        /// Geeft 1 terug bij Word
        /// Geeft 2 terug bij Excel
        /// Geeft 3 terug bij plaatjes
        /// Geeft 4 terug bij Powerpoint
        /// Geeft 0 terug bij PDF
        /// Geeft 9 terug bij Onbekend
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string Detect(string filename)
        {
            // Each entry is one type digit followed by the extension it covers. The loop splits
            // every entry at its first character, so an extension must be listed without its dot.
            string[] extensions = {
                "0PDF",
                //Word
                "1DOC",
                "1DOCX",
                "1TXT",
                "1RTF",
                "1ODT",
                //Excel
                "2CSV",
                "2XLS",
                "2XLSX",
                "2XLSB",
                "2ODS",
                "2XLSM",
                //Image
                "3JPG",
                "3BMP",
                "3GIF",
                "3PNG",
                "3TIF",
                "3WMF",
                "3EMF",
                //Powerpoint
                "4PPT",
                "4PPTX"
            };

            string pdf_bestand = Temp_PDF_Name(filename);
            System.IO.FileInfo fi = new System.IO.FileInfo(filename);
            String bestand = fi.Name;
        
            // Drops the leading dot and upper-cases, so "Report.XlsX" gives "XLSX" and a file
            // without extension gives "", which matches nothing and stays "9".
            string soort = fi.Extension.TrimStart('.').ToUpper();
            Boolean result;
            string type = "9";
            // The whole table is always scanned with no early exit; since no extension appears
            // twice, at most one entry matches. For example "XLSX" matches "2XLSX" and the method
            // returns "2".
            foreach (string extension in extensions)
            {
                //Antwoord
                string Result_Nr = extension.Substring(0, 1);
                string Result_Ext = extension.Substring(1, extension.Length - 1);
                //bepalen
                result = soort.Equals(Result_Ext, StringComparison.OrdinalIgnoreCase);
                if (result == true)
                {
                    type = Result_Nr;
                }
            }
            return type;
        }
        /// <summary>
        /// Shared Word teardown, used after a successful export as well as after a failure. The
        /// document is closed without saving before Word quits, and each step swallows its own
        /// error so one failure cannot skip the rest. Nulling the ref arguments prevents a second
        /// close on the caller's variables.
        /// </summary>
        private static void Sluit(ref Microsoft.Office.Interop.Word.Document doc, ref Microsoft.Office.Interop.Word.Application app,
    object saveNoChanges, object oMissing)
        {
            if (doc != null)
            {
                try { doc.Close(ref saveNoChanges, ref oMissing, ref oMissing); } catch { }
                try { Marshal.ReleaseComObject(doc); } catch { }
                doc = null;
            }
            if (app != null)
            {
                try { app.Quit(ref saveNoChanges, ref oMissing, ref oMissing); } catch { }
                try { Marshal.ReleaseComObject(app); } catch { }
                app = null;
            }
            // A forced collection plus waiting on finalizers releases any remaining
            // runtime-callable wrappers, so the Word process is not kept alive by references the
            // code no longer holds.
            GC.Collect();            // ruim RCW-referenties op
            GC.WaitForPendingFinalizers();
        }
        /// <summary>
        /// Start een Office-toepassing via COM. COM is er alleen onder Windows; elders de klasse met dezelfde CLSID
        /// uit de interop-assembly (de stand-in).
        /// </summary>
        private static object Start(string clsid, Type soort)
        {
            Guid g = new Guid(clsid);
            // On Windows the CLSID is resolved through the COM registry.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return Activator.CreateInstance(Marshal.GetTypeFromCLSID(g));
            // Elsewhere it instantiates whichever class in the given type's assembly carries the
            // same GUID. If none does, Array.Find yields null and CreateInstance throws, which the
            // caller's catch turns into a failed conversion.
            return Activator.CreateInstance(Array.Find(soort.Assembly.GetTypes(), t => t.IsClass && t.GUID == g));
        }
        /// <summary>
        /// Exports a document through Word's own PDF save. outputfile starts as the input path and
        /// only becomes the PDF path once Open has succeeded, so a failure in opening or saving
        /// leaves the caller with the input path.
        /// </summary>
        public static string MS_Doc(string input_file)
        {
            string outputfile = input_file;
            object oMissing = System.Reflection.Missing.Value;
            object saveNoChanges = WdSaveOptions.wdDoNotSaveChanges;  // WdSaveOption.wdDoNotSaveChange
            Microsoft.Office.Interop.Word.Application app = null;
            Microsoft.Office.Interop.Word.Document doc = null;
            try
            {
                // Late binding: Word via COM — geen PIA-assembly nodig
                app = (Microsoft.Office.Interop.Word.Application)Start("000209FF-0000-0000-C000-000000000046", typeof(Microsoft.Office.Interop.Word.Application));
                // Word runs hidden with screen updating off so the conversion shows no window.
                app.Visible = false;
                app.ScreenUpdating = false;
                object fileToAccess = input_file;
                // Every optional Open parameter is passed as Missing so Word applies its defaults;
                // COM requires them by ref.
                doc = app.Documents.Open(ref fileToAccess, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                                                   ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                                                   ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);
                // The target comes from Temp_PDF_Name, so an earlier PDF of the same name in the
                // temp folder is overwritten by SaveAs.
                object fileToConv = Temp_PDF_Name(input_file);
                object saveType = WdSaveFormat.wdFormatPDF;  //WdSaveFormat.wdFormatPDF
                outputfile = fileToConv.ToString();
                doc.SaveAs(ref fileToConv, ref saveType, ref oMissing, ref oMissing,
                         ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                         ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                         ref oMissing, ref oMissing, ref oMissing);
                Console.WriteLine(outputfile);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Failed to convert :" + outputfile +" "+ e.ToString());
                Onthoud(e);
                // Resetting here ensures a partly assigned PDF path is never returned.
                outputfile = input_file;
            }
            finally
            {
                // VERPLICHT: altijd sluiten, anders blokkeert WINWORD alle volgende aanroepen
                Sluit(ref doc, ref app, saveNoChanges, oMissing);
            }
            return outputfile;
        }
        /// <summary>
        /// PowerPoint counterpart of MS_Doc, using ExportAsFixedFormat. It returns from inside try
        /// and catch; the finally block still runs after either return, so the presentation is
        /// closed and PowerPoint quits before the caller gets the path.
        /// </summary>
        public static string MS_PPT(string pptxFile)
        {
            Microsoft.Office.Interop.PowerPoint.Application oPPT = null;
            Microsoft.Office.Interop.PowerPoint.Presentation objPres = null;
            try
            {
                string outputfile = Temp_PDF_Name(pptxFile);
                // Late binding: PowerPoint ook via COM
                oPPT = (Microsoft.Office.Interop.PowerPoint.Application)Activator.CreateInstance(
                    Marshal.GetTypeFromCLSID(new Guid("91493441-5A91-11CF-8700-00AA0060263B")));
                // Opens read-only, not as untitled and without a window, so nothing can change the
                // source file.
                objPres = oPPT.Presentations.Open(pptxFile, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);
                // Exports every slide, one per page, at print quality. The remaining flags leave
                // out hidden slides and the frame, and keep document properties and structure tags
                // in the PDF.
                objPres.ExportAsFixedFormat(outputfile, Microsoft.Office.Interop.PowerPoint.PpFixedFormatType.ppFixedFormatTypePDF,
                    Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent.ppFixedFormatIntentPrint, MsoTriState.msoFalse,
                    Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder.ppPrintHandoutHorizontalFirst, Microsoft.Office.Interop.PowerPoint.PpPrintOutputType.ppPrintOutputSlides, MsoTriState.msoFalse,
                    null, Microsoft.Office.Interop.PowerPoint.PpPrintRangeType.ppPrintAll, "", false, false, false, true, true, Type.Missing);
                return outputfile;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.StackTrace);
                Onthoud(e);
                return pptxFile;
            }
            finally
            {
                // Office ontgrendelen: Close(presentatie) + Quit(app), anders blokkeert POWERPNT.EXE
                if (objPres != null)
                {
                    // Each cleanup step is wrapped separately, so a failing Close still lets Quit
                    // and the COM release run.
                    try { objPres.Close(); } catch { }
                    try { System.Runtime.InteropServices.Marshal.ReleaseComObject(objPres); } catch { }
                    objPres = null;
                }
                if (oPPT != null)
                {
                    try { oPPT.Quit(); } catch { }
                    try { System.Runtime.InteropServices.Marshal.ReleaseComObject(oPPT); } catch { }
                    oPPT = null;
                }
                // Collects leftover wrappers so the PowerPoint process can exit before the next
                // conversion starts one.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Prints every worksheet of a workbook to the virtual PDF printer rather than exporting.
        /// It redirects that printer's output through three registry values, waits for the file,
        /// then restores the saved values in both the success and the failure path. It returns the
        /// create_output path, or the input path when the printer is not registered or something
        /// fails.
        /// </summary>
        public static string PD_Xls(string input_file)
        {
            string printer = "Noppes"; //Noppes
            string outputfile = input_file;
            
            string default_printer = input_file;
            default_printer = create_output(input_file);
            //Ini variabelen settings
            string sKey_prn = @"HKEY_CURRENT_USER\SOFTWARE\Evriza PDF Creator (Printer)";
            RegistryKey key_devices = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Devices", false);
            // The Windows Devices key stores each printer as "driver,port"; a missing key or value
            // leaves the placeholder, which contains no comma.
            Object cvalue = key_devices == null ? null : key_devices.GetValue("Evriza PDF Creator (Printer)");
            if (cvalue != null)
                printer = cvalue as string;
            // An empty registry value is treated the same as a missing one.
            if (printer == "")
                printer = "Noppes";
            string[] printer_option = printer.Split(',');
            // With no port part the printer cannot be addressed, so the workbook is returned
            // unconverted and the registry is left untouched.
            if (printer_option.Length < 2)
                return outputfile;
            string foximport = printer_option[1];
            // Registry.GetValue returns the given default when the value name is absent, so these
            // three hold what must be written back afterwards.
            string config = (string)Registry.GetValue(sKey_prn, "BypassSaveAs", "0");
            string config_S = (string)Registry.GetValue(sKey_prn, "OutputFile", "0");
            string config_V = (string)Registry.GetValue(sKey_prn, "ViewPDF", "1");
            if (System.IO.File.Exists(default_printer))
            {
                // Deleting any leftover file first keeps an older PDF from passing for the new one
                // while the method waits.
                System.IO.File.Delete(default_printer);
            }


            // Points the printer at the expected file, skips its save dialog and stops it from
            // opening a viewer, so the print runs unattended.
            Registry.SetValue(sKey_prn, "OutputFile", default_printer, RegistryValueKind.String);
            Registry.SetValue(sKey_prn, "BypassSaveAs", "1", RegistryValueKind.String);
            Registry.SetValue(sKey_prn, "ViewPDF", "0", RegistryValueKind.String);

            object oMissing = System.Reflection.Missing.Value;
            string import = Temp_PDF_Name(input_file);
            Microsoft.Office.Interop.Excel.Application excelApp = null;
            Microsoft.Office.Interop.Excel.Workbook workbook = null;
            try
            {
                // Late binding: Excel via COM (geen PIA-assembly meer nodig)
                excelApp = (Microsoft.Office.Interop.Excel.Application)
                    Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));
                excelApp.Visible = false;
                excelApp.ScreenUpdating = false;

                workbook = excelApp.Workbooks.Open(input_file, Type.Missing, Type.Missing, Type.Missing,
                                                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                // Kept so Excel can be switched back to the user's printer after the print.
                string oldPrinter = excelApp.ActivePrinter;
                //VOOBEREIDING;
                string detdetd = excelApp.ActivePrinter; //In Excel zit de properties in één regel. 
                // Excel reports the active printer as one line, for example "Office Laser on
                // Ne01:". Splitting at the last space and then again at the previous one leaves
                // dev as "on", the connecting word as this Excel writes it.
                int position = detdetd.LastIndexOf(" ");
                string devv = detdetd.Substring(position);
                string print_details = detdetd.Substring(0, position);
                position = print_details.LastIndexOf(" ");
                string dev = print_details.Substring(position + 1);
                string location = print_details.Substring(0, position);

                // Rebuilds the same pattern for the virtual printer with the port taken from the
                // Devices value, for example "<printer> on Ne02:". Excel accepts a new
                // ActivePrinter only in this form.
                excelApp.ActivePrinter = "Evriza PDF Creator (Printer) " + dev + " " + printer_option[1];


                // Print the worksheet.
                workbook.Worksheets.PrintOutEx(1, workbook.Worksheets.Count, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing);

                //Wacht tot bestand is geschreven
                ObneVio.Printerinstellingen.WachtOpPdf(default_printer, 60);
                // the printer to the original printer.
                excelApp.ActivePrinter = oldPrinter;

                // The workbook is closed without saving, because printing must not change the
                // source file.
                workbook.Close(false, oMissing, oMissing);
                excelApp.Quit();
                // Reset the ini variabelen to the original 
                Registry.SetValue(sKey_prn, "BypassSaveAs", config, RegistryValueKind.String);
                Registry.SetValue(sKey_prn, "ViewPDF", config_V, RegistryValueKind.String);
                Registry.SetValue(sKey_prn, "OutputFile", config_S, RegistryValueKind.String);

                // Reached only after the registry values have been restored.
                return (default_printer);
            }
            catch (Exception e)
            {
                // Restores the registry before touching COM objects, so the printer goes back to
                // its normal behaviour even if the cleanup below throws.
                Registry.SetValue(sKey_prn, "BypassSaveAs", config, RegistryValueKind.String);
                Registry.SetValue(sKey_prn, "ViewPDF", config_V, RegistryValueKind.String);
                Registry.SetValue(sKey_prn, "OutputFile", config_S, RegistryValueKind.String);
                string message = e.Message;
                Onthoud(e);
                if (workbook != null)
                {
                    try { workbook.Close(false, oMissing, oMissing); } catch { }
                    try { Marshal.ReleaseComObject(workbook); } catch { }
                }
                if (excelApp != null)
                {
                    try { excelApp.Quit(); } catch { }
                    try { Marshal.ReleaseComObject(excelApp); } catch { }
                }
                outputfile = input_file;
                System.Console.WriteLine(message);
                return (outputfile);
            }
        }
        /// <summary>
        /// PowerPoint has no printer-based route; this just uses the direct export of MS_PPT.
        /// </summary>
        public static string PD_PPT(string sourcePath)
        {
            string result = MS_PPT(sourcePath);
            return result;
        }
        /// <summary>
        /// Word version of the printer route in PD_Xls. The registry variables are declared before
        /// try so the catch block can tell whether the original values were already read: config
        /// stays null until then.
        /// </summary>
        public static string PD_Doc(string input_file)
        {
            string sKey_prn = null, config = null, config_S = null, config_V = null;
            Microsoft.Office.Interop.Word.Application winword = null;
            Microsoft.Office.Interop.Word.Document doc = null;
            try
            {
                // The expected output is the per-user temp path from create_output, which the
                // printer is told to write to.
                string default_printer = input_file;
                //Naam van te creeren bestand
                default_printer = create_output(input_file);
                //Ini variabelen settings
                sKey_prn = @"HKEY_CURRENT_USER\SOFTWARE\Evriza PDF Creator (Printer)";




                //Hij moet weten waar het heenmoet!!
                //3.2.0.6 Geen vrager Word
                config = (string)Registry.GetValue(sKey_prn, "BypassSaveAs", "0");
                config_S = (string)Registry.GetValue(sKey_prn, "OutputFile", "0");
                config_V = (string)Registry.GetValue(sKey_prn, "ViewPDF", "1");
                //Wis als bestand bestaat
                if (System.IO.File.Exists(default_printer))
                {
                    System.IO.File.Delete(default_printer);
                }
                //Instellingen Zetten
                Registry.SetValue(sKey_prn, "OutputFile", default_printer, RegistryValueKind.String);
                // Same three settings as in PD_Xls: target file, no save prompt, no viewer.
                Registry.SetValue(sKey_prn, "BypassSaveAs", "1", RegistryValueKind.String);
                Registry.SetValue(sKey_prn, "ViewPDF", "0", RegistryValueKind.String);


                // Used later when closing, so the opened document is never saved back.
                object miss_read_only = WdSaveOptions.wdDoNotSaveChanges;
                object oMissing = System.Reflection.Missing.Value;
                object as_print_file = (object)true;
                object type_ext = (object)true;

                // Late binding: Word via COM (geen PIA-assembly meer nodig)
                winword = (Microsoft.Office.Interop.Word.Application)
                    Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("000209FF-0000-0000-C000-000000000046")));
                Microsoft.Office.Interop.Word.Documents documents = winword.Documents;
                object readOnly = input_file;
                // The third argument opens the document read-only.
                doc = documents.Open(ref readOnly, ref oMissing, ref as_print_file, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                                        ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref type_ext, ref oMissing, ref oMissing, ref oMissing, ref oMissing);
                // Word's ActivePrinter is switched for the print and set back afterwards, so the
                // Windows default printer is saved first.
                string oldPrinter = GetDefaultPrinter();
                winword.ActivePrinter = "Evriza PDF Creator (Printer)";

                object missing = false;
                // The first argument turns off background printing, so PrintOut returns only after
                // Word has handed the job to the printer; only then does the wait for the PDF
                // begin.
                winword.PrintOut(ref missing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                                        ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                                        ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);

                //Wacht tot bestand is geschreven
                ObneVio.Printerinstellingen.WachtOpPdf(default_printer, 60);

                // Restored before closing so the user's printer choice does not stay on the
                // virtual printer.
                winword.ActivePrinter = oldPrinter;
                doc.Close(ref miss_read_only, ref oMissing, ref oMissing);
                winword.Quit(oMissing, oMissing, oMissing);




                // Reset the ini variabelen
                Registry.SetValue(sKey_prn, "BypassSaveAs", config, RegistryValueKind.String);
                // The original values are written back only after the print has finished, because
                // the printer reads them while the job runs.
                Registry.SetValue(sKey_prn, "ViewPDF", config_V, RegistryValueKind.String);
                Registry.SetValue(sKey_prn, "OutputFile", config_S, RegistryValueKind.String);
                return (default_printer);
            }
            catch (Exception e)
            {
                Onthoud(e);
                Sluit(ref doc, ref winword, WdSaveOptions.wdDoNotSaveChanges, System.Reflection.Missing.Value);
                // A null config means the failure came before any registry value was read or
                // changed, so there is nothing to restore.
                if (config != null)
                {
                    Registry.SetValue(sKey_prn, "BypassSaveAs", config, RegistryValueKind.String);
                    Registry.SetValue(sKey_prn, "ViewPDF", config_V, RegistryValueKind.String);
                    Registry.SetValue(sKey_prn, "OutputFile", config_S, RegistryValueKind.String);
                }
                string result = "Failed to convert :" + input_file;
                System.Console.WriteLine(result);
                // Like the other converters, a failure returns the input path, which lets the
                // caller spot that no PDF was made.
                return input_file;
            }
        }
        /// <summary>
        /// Walks the installed printers, setting each on one PrinterSettings object, and returns
        /// the first one Windows marks as default. If none is marked, or none is installed, it
        /// returns an empty string.
        /// </summary>
        public static string GetDefaultPrinter()
        {
            var settings = new System.Drawing.Printing.PrinterSettings();
            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                settings.PrinterName = printer;
                if (settings.IsDefaultPrinter)
                    return printer;
            }
            return string.Empty;
        }
        /// <summary>
        /// Builds the same per-user temp target as Temp_PDF_Name, by string concatenation with
        /// backslashes. For example C:\in\lijst.xlsx gives ...\Evriza\temp\lijst.pdf.
        /// </summary>
        public static string create_output(string inpfile)
        {
            // Beide paden per gebruiker
            string default_printer = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\Evriza\\temp\\input.pdf";

            string temp = "";
            System.IO.FileInfo fi = new System.IO.FileInfo(inpfile);

            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\Evriza\\temp";

            String bestand = fi.Name;
            String extensie = fi.Extension;
            String pdf_extensie = ".pdf";
            // Every occurrence of the extension text in the name is replaced, not only the one at
            // the end.
            temp = path + "\\" + fi.Name.Replace(extensie, pdf_extensie);
            
            return temp;
        }

        /// <summary>
        /// Exports a workbook through Excel's own PDF export without using a printer. Only files
        /// that Detect classes as "2" are opened; any other file comes back as its own path without
        /// starting Excel.
        /// </summary>
        public static string MS_Xls(string sourcePath)
        {
            string soort = Detect(sourcePath);
            //Kan alleen Excel bestanden naar PDF omzetten
            String outputfile = sourcePath;
            if (soort == "2")
            {
                string pdfpath = Temp_PDF_Name(sourcePath);

                Microsoft.Office.Interop.Excel.Application excelApplication = null;
                Workbook excelWorkbook = null;
                try
                {
                    // Late binding: Excel via COM (geen PIA-assembly meer nodig)
                    excelApplication = (Microsoft.Office.Interop.Excel.Application)
                        Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));
                    excelApplication.Visible = false;
                    excelApplication.ScreenUpdating = false;
                    excelWorkbook = excelApplication.Workbooks.Open(sourcePath, Type.Missing, Type.Missing, Type.Missing,
                                                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                        Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    // The first argument selects PDF and the second is the Temp_PDF_Name target;
                    // the remaining options keep Excel's defaults.
                    excelWorkbook.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, pdfpath, Type.Missing, Type.Missing,
                                                      Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    outputfile = pdfpath;
                }
                catch (Exception e)
                {
                    Onthoud(e);
                    outputfile = sourcePath;
                }
                finally
                {
                    // Office ontgrendelen: Close(workbook) + Quit(app), anders blokkeert het sourcebestand
                    if (excelWorkbook != null)
                    {
                        // 0 is passed as SaveChanges, so the workbook closes without saving and
                        // without a prompt.
                        try { excelWorkbook.Close(0, Type.Missing, Type.Missing); } catch { }
                        try { System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWorkbook); } catch { }
                        excelWorkbook = null;
                    }
                    if (excelApplication != null)
                    {
                        try { excelApplication.Quit(); } catch { }
                        try { System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApplication); } catch { }
                        excelApplication = null;
                    }
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                }
            }
            // Either the new PDF path or, when the type was not Excel or the export failed, the
            // source path.
            return outputfile;
        }
        /// <summary>
        /// Places one image on a new single-page PDF, either at reduced size in the centre or
        /// stretched to fit the page. It proceeds only when the library unlocks; otherwise it
        /// returns the input path. The result always goes to the same input.pdf in the per-user
        /// temp folder, so every call overwrites the previous image PDF.
        /// </summary>
        public static string image (string input_file)
        {
            DebenuPDFLibraryDLL1611.PDFLibrary dll = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
            double imagePageHeight, imagePageWidth, pageWidth, pageHeight, top, left;
            int success;
            string temp_pdf;
            string local_import_file = input_file;
            //DEBENU
            FB.IniFile(null);
            // Only a return of 1 counts as unlocked; any other value skips the conversion.
            int unlock = dll.UnlockKey(FB.debenukey);
            if (unlock == 1)
            {
                long docID = dll.NewDocument();
                // The page size of the new default page is read before the image is added, as the
                // reference for centring.
                pageHeight = dll.PageHeight();
                pageWidth = dll.PageWidth();
                dll.AddImageFromFile(local_import_file, 0);
                imagePageHeight = dll.ImageHeight();
                imagePageWidth = dll.ImageWidth();
                // Set the origin to the upper left corner of the page	        
                dll.SetOrigin(1);
                // Scale the image dimensions by 2.54	        
                imagePageHeight = Math.Round(imagePageHeight / 2.54, MidpointRounding.ToEven);
                imagePageWidth = Math.Round(imagePageWidth / 2.54, MidpointRounding.ToEven);
                // Select page 1
                dll.SelectPage(1);
                // Calculate the position to draw the image so it is in the
                // center of the page.
                top = Math.Round((pageHeight - imagePageHeight) / 2);
                // The image dimensions are first divided by 2.54 and rounded to even, so an image
                // of 1000 by 800 becomes 394 by 315. On a page of 612 by 792 this gives left =
                // round(218/2) = 109 and top = round(477/2) = 238, since 238.5 rounds to the even
                // 238.
                left = Math.Round((pageWidth - imagePageWidth) / 2);
                // Draw the image centred on page 1
                if (top < 1 | left < 1)
                {
                    
                    // A top or left below 1 means the scaled image does not fit with a margin. For
                    // example a width of 2000 scales to 787, which is wider than 612, so the image
                    // is fitted into the whole page instead.
                    success = dll.FitImage(1, 1, pageWidth, pageHeight, 1, 1, 0);
                }
                else
                {
                    
                // Otherwise the image is drawn at its scaled size at the computed centre position.
                success = dll.DrawImage(left, top, imagePageWidth, imagePageHeight);
                }
                //SAVE to file
                //Dit is bij gebruiker omdat iedereen in het domeinprint

                temp_pdf = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\Evriza\\temp\\input.pdf";
                // The library is released after saving, so each call creates and frees its own
                // library instance.
                dll.SaveToFile(temp_pdf);
                dll.ReleaseLibrary();
                return temp_pdf;
            }
            else { return input_file; }
        }
    }
}
