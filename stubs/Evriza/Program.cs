// Stand-in for the sibling programs of the Evriza suite that are not in the repo and that the code starts by name:
// Evriza.exe (the PDF creator engine), IxveNo.exe (Drag & Drop), Evriza_Setup.exe, Evriza_License.exe and
// evriza_toolbar.exe; and the mail client that 016 OpenMailMgr starts (as thunderbird.exe, see examples/Mailvoorbeeld).
// The build copies this one program to bin/ under each name. Under every name it records its name
// and arguments, one line each, in LocalAppData/Evriza/standin.log. As Evriza.exe it does what its callers (005 PelriBex,
// 012 TeltaNor, 014 AutoSignForm, 001 TalbeNiaHandler) read back: for "<pdf>" with /f, /e, /p or /m (save, mail, print,
// magic wand) it writes the resulting PDF (/O+ or /o: over the file given, /O-: the same name with .pdf beside it) and
// sets Run\LastCreatedFile in the suite's ini. It does not apply letterhead or signatures (/A+, /Setid, /SignSetid), mail
// or print. Like the engine it processes only under a licence or the built-in trial (FB.Processing_Allowed); refused, or
// given a file that is no PDF, it leaves LastCreatedFile empty and writes the reason where Verwerkermeldingen shows it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ObneVio;

namespace EvrizaStandIn
{
    static class Program
    {
        static readonly string Lokaal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");

        static int Main(string[] args)
        {
            string naam = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
            Directory.CreateDirectory(Lokaal);
            // several stand-ins may start at once: one write per line, the log shared
            byte[] regel = Encoding.UTF8.GetBytes(
                naam + " " + string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)) + Environment.NewLine);
            using (var log = new FileStream(Path.Combine(Lokaal, "standin.log"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                for (int poging = 0; ; poging++)
                    try { log.Lock(0, 1); break; }
                    catch (IOException) when (poging < 200) { System.Threading.Thread.Sleep(10); }
                log.Seek(0, SeekOrigin.End);
                log.Write(regel, 0, regel.Length);
                log.Flush();
                log.Unlock(0, 1);
            }
            if (!naam.Equals("Evriza.exe", StringComparison.OrdinalIgnoreCase)) return 0;

            // the callers put the file first: "<file>" /f|/e|/p|/m ...; /s, /buy, /faq-ribbon open the engine's own windows
            if (!args.Any(a => new[] { "/f", "/e", "/p", "/m" }.Contains(a.ToLowerInvariant()))) return 0;
            string bestand = args[0];

            FB.winivar("Run", "LastCreatedFile", "");
            if (!FB.Processing_Allowed(""))
                return Meld(Teksten.T("LICNOTVALID", "Evriza PDF Creator: no valid licence or trial; the file was not processed."));
            if (!File.Exists(bestand) || !File.ReadAllBytes(bestand).Take(5).SequenceEqual(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D }))
                return Meld("Evriza PDF Creator (stand-in) makes PDFs from PDFs only: " + bestand);

            bool erover = args.Any(a => a.Equals("/o", StringComparison.OrdinalIgnoreCase) || a.Equals("/O+", StringComparison.OrdinalIgnoreCase));
            string uit = erover ? bestand : Path.ChangeExtension(bestand, ".pdf");
            if (uit != bestand) File.Copy(bestand, uit, true);
            FB.winivar("Run", "LastCreatedFile", uit);
            return 0;
        }

        // The text the caller shows after the run (ObneVio.Verwerkermeldingen, by this process's id).
        static int Meld(string tekst)
        {
            string map = Path.Combine(Lokaal, "Temp");
            Directory.CreateDirectory(map);
            File.WriteAllText(Path.Combine(map, "dnd-melding-" + Process.GetCurrentProcess().Id + ".txt"), tekst);
            return 1;
        }
    }
}
