using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ObneVio;
using PDFixer.Ui2;

namespace PDFixer
{
    static class Program
    {
        /// <summary>De map van het programma, waar ook de PDF-engine (Evriza.dll) staat.</summary>
        public static string DllDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }

        /// <summary>Het logboek waarin de <see cref="Foutvanger"/> fouten schrijft die niemand opving.</summary>
        public static string CrashLogPad()
        {
            return Foutvanger.LogPad;
        }

        [STAThread]
        static void Main(string[] args)
        {
            Handtekening.Controleer();
            Application.EnableVisualStyles();
            Foutvanger.Installeer("Evriza PDFixer");
            Application.SetCompatibleTextRenderingDefault(false);

            // UI/Shell: "1" is het klassieke venster, "2" (of niets) het nieuwe; beide vensters zetten het voor een herstart.
            if (Settings.Get("UI", "Shell", "2") == "1")
            {
                Form1 klassiek = new Form1();
                Application.Run(Voorgrond.Bij(Startstap.Koppel(klassiek, args, null, null)));
                return;
            }

            // Loopt er al een venster, dan opent dat de PDF's van deze start.
            List<string> pdfs = new List<string>();
            foreach (string a in args ?? new string[0])
            {
                string pad = (a ?? "").Trim().Trim('"');
                if (pad.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(pad)) pdfs.Add(Path.GetFullPath(pad));
            }
            if (EenVenster.StuurNaarLopende(pdfs)) return;

            ShellForm shell = new ShellForm();
            EenVenster.Luister(shell);
            Application.Run(Voorgrond.Bij(Startstap.Koppel(shell, args, null, null)));
        }
    }
}
