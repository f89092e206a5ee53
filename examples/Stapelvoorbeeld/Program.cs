// Example of 006 DragNdrop.dll: Stapelvoorbeeld.exe <set> <pdf>... signs the PDFs in place with the card (the PKCS#11 module
// of the setting TALBENIA_PKCS11, e.g. SoftHSM), as Drag & Drop (IxveNo.exe, not in the repo) does after a batch: Vooraf
// checks the card, NieuweLijst makes the list, one Stapelregel a PDF, Onderteken asks the PIN once and signs each.
// The set must sign (Set_Sign\<set>, switched on in RensaRio's signing block, which SendReady licenses: feature 8).
using System;
using System.IO;
using System.Linq;
using IxveNo;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        string set = args[0];
        if (!StapelOndertekening.Gevraagd(set))
        {
            Console.WriteLine("The set " + set + " does not sign (or SendReady is not licensed here).");
            return 2;
        }
        string melding = StapelOndertekening.Vooraf(set);
        if (melding != null)
        {
            Console.WriteLine(melding == "" ? "Going on without signing." : melding);
            return 1;
        }
        string lijst = StapelOndertekening.NieuweLijst();
        File.AppendAllLines(lijst, args.Skip(1).Select(pdf => Stapelregel.Schrijf(Path.GetFullPath(pdf), null)));
        var uitkomst = StapelOndertekening.Onderteken(null, set, lijst, (nummer, aantal) => Console.WriteLine(nummer + "/" + aantal));
        Console.WriteLine("Signed " + uitkomst.Ondertekend + ", failed " + uitkomst.Mislukt + ", encrypted " + uitkomst.Versleuteld + ". " + uitkomst.Melding);
        return uitkomst.Ondertekend == args.Length - 1 ? 0 : 1;
    }
}
