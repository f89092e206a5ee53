using System;
using System.IO;
using System.Text;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Het logboek van het nieuwe venster: fouten die het venster zelf opvangt en meldingen over wat het doet,
    /// in LocalAppData\Evriza. De wielmeldingen (veel regels per beweging) alleen als de suite in debugstand staat.
    /// </summary>
    internal static class Ui2Log
    {
        private static readonly object _slot = new object();

        public static string Pad
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza", "PDFixer-ui2.log");
            }
        }

        public static void Fout(string waar, Exception ex)
        {
            Schrijf("FOUT " + waar + ": " + (ex == null ? "" : ex.ToString()));
        }

        public static void Wiel(string tekst)
        {
            if (ObneVio.FB.debug) Schrijf(tekst);
        }

        public static void Schrijf(string tekst)
        {
            try
            {
                lock (_slot)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Pad));
                    File.AppendAllText(Pad, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + tekst + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception) { }
        }
    }
}
