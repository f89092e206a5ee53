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
            Application.Run(Voorgrond.Bij(Startstap.Koppel(new SignToolForm(), args, null, null)));
        }
    }
}
