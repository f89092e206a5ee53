using System;
using System.Windows.Forms;
using ObneVio;

namespace PDFixer
{
    static class SignatureToolProgram
    {
        [STAThread]
        static void Main(string[] args)
        {
            Handtekening.Controleer();
            Application.EnableVisualStyles();
            Foutvanger.Installeer("Evriza SignatureTool");
            Application.SetCompatibleTextRenderingDefault(false);
            // the suite's language, as TalbeNiaixer's window sets it
            try { Settings.Init(); Lang.Init(SuiteConfig.SuiteLanguage()); } catch (Exception ex) { Ui2.Ui2Log.Fout("taal starten", ex); }
            SignToolForm venster = new SignToolForm();
            Application.Run(Voorgrond.Bij(Startstap.Koppel(venster, args, null, null)));
            // bewaard (de stap "sig" zette SignToolForm zelf op klaar): de rondleiding "rhs" gaat verder in BeldeTix (de voorbeeldset)
            if (venster.DialogResult != DialogResult.OK) return;
            string stap = Startstap.UitOpdrachtregel(args);
            if (stap == "rhs") Startstap.Start("BeldeTix.exe", stap, "/voorbeeld");
        }
    }
}
