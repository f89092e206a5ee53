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
            Application.Run(Voorgrond.Bij(Startstap.Koppel(new SignToolForm(), args, null, null)));
        }
    }
}
