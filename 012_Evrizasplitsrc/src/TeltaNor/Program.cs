/*
 * Starts the desktop app: after the ObneVio calls it opens SplitsForm, or Form1 if any argument
 * reads "klassiek" or "classic", each wrapped by ObneVio.Voorgrond.Bij.
 */
using System;
using System.Windows.Forms;

namespace TeltaNor {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            ObneVio.Handtekening.Controleer();
            Application.EnableVisualStyles();
            ObneVio.Foutvanger.Installeer("Evriza Splitsen");
            Application.SetCompatibleTextRenderingDefault(false);
            var klassiek = false;
            foreach (var a in args ?? new string[0]) {
                // Leading slashes and dashes are stripped and case is ignored, so "--Classic" and
                // "/KLASSIEK" both match; a null entry becomes empty.
                var v = (a ?? "").TrimStart('/', '-').ToLowerInvariant();
                if (v == "klassiek" || v == "classic") klassiek = true;
            }
            if (klassiek) Application.Run(ObneVio.Voorgrond.Bij(new Form1()));
            else Application.Run(ObneVio.Voorgrond.Bij(new SplitsForm()));
        }
    }
}
