// Example: plays the host of the Office add-in RenveVex.dll (001), which no Word or Excel loads here. The stand-in Word
// (stubs/Office) opens the document given and is handed to the add-in's start, AddinModule.OnConnection; then every
// ribbon button is pressed (AddinModule.OnAction); then the same document in the stand-in Excel and its four PDF buttons.
// The printer "Evriza PDF Creator (Printer)" is installed first, as Windows lists a printer with its port.
using System;
using System.IO;
using Microsoft.Win32;
using PeldaVex;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Devices").SetValue(EvrizaConstants.EvrizaPrinter, "winspool,Ne01:");
        object document = Path.GetFullPath(args[0]), niets = Type.Missing;
        string[] pdfKnoppen = { "EmailPDF", "SavePDF", "PrintPDF", "MagicWand" };

        var word = new Microsoft.Office.Interop.Word.ApplicationClass();
        word.Documents.Open(ref document, ref niets, ref niets, ref niets, ref niets, ref niets, ref niets, ref niets,
            ref niets, ref niets, ref niets, ref niets, ref niets, ref niets, ref niets, ref niets);
        AddinModule.CurrentInstance.OnConnection(word);
        Console.WriteLine(RibbonTaal.Status);
        Console.WriteLine("Letterhead sets: " + string.Join(", ", new TalbeNiaHandler().GetLetterheadSetsFromRegistry()));
        foreach (string knop in pdfKnoppen) Druk("Word", knop);
        foreach (string knop in new[] { "Setup", "Help", "Buy", "Sets", "BeldeTix", "SendReady", "BradeTo" }) Druk("Word", knop);

        var excel = new Microsoft.Office.Interop.Excel.ApplicationClass();
        excel.Workbooks.Open((string)document, niets, niets, niets, niets, niets, niets, niets, niets, niets, niets, niets, niets, niets, niets);
        AddinModule.CurrentInstance.OnConnection(excel);
        foreach (string knop in pdfKnoppen) Druk("Excel", knop);
    }

    static void Druk(string host, string knop)
    {
        Console.WriteLine(host + ": " + knop);
        AddinModule.CurrentInstance.OnAction(knop);
    }
}
