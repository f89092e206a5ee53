/*
 * Checks whether a document is exactly the file a client responded to. A file can be dropped on
 * the window or picked in a file dialog; both paths end in Controleer, which looks up
 * confirmations with the same fingerprint through Wachtwoordportaal and writes the outcome into
 * the explanation label, replacing the opening tip.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    /// <summary>Is dit document precies het bestand waarop de klant reageerde? Slepen of kiezen; de vingerafdruk beslist.</summary>
    internal class VastleggingControleForm : Dialoog
    {
        /// <summary>
        /// The same label first shows the tip and then each check result, overwriting the previous
        /// one.
        /// </summary>
        private readonly Label uitkomst;

        public VastleggingControleForm() : base(Tekst("SR_VL_KNOP", "Controleren of het hetzelfde bestand is..."), 520, 220)
        {
            AllowDrop = true;
            uitkomst = Regel(Tekst("SR_VL_KNOP_TIP", "Sleep een document uit uw dossier hierop en zie of het precies het bestand is waarop de klant reageerde."));
            // Only file drops are accepted; any other dragged data shows the "no drop" cursor.
            DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            // When several files are dropped at once, only the first one is checked.
            DragDrop += (s, e) => Controleer(((string[])e.Data.GetData(DataFormats.FileDrop))[0]);
            Knop(Tekst("knpsluiten", "Sluiten"), DialogResult.Cancel);
            // Result None keeps the dialog open, so several files can be checked one after
            // another.
            Knop(Tekst("SR_VL_KIES", "Bestand kiezen..."), DialogResult.None, () =>
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                    if (dlg.ShowDialog(this) == DialogResult.OK) Controleer(dlg.FileName);
            });
        }

        public void Controleer(string pad)
        {
            string hash;
            List<Wachtwoordportaal.Bevestiging> zelfde = Wachtwoordportaal.ConfirmZoekVingerafdruk(pad, out hash);
            List<string> regels = new List<string>();
            foreach (Wachtwoordportaal.Bevestiging b in zelfde)
                regels.Add(b.Email + ": " + Wachtwoordportaal.ConfirmStatusTekst(b.Status) + " (" + b.Gereageerd + ")");
            // An empty list means no confirmation has this fingerprint: either the file was never
            // sent with Confirm or it has changed since.
            uitkomst.Text = zelfde.Count > 0
                ? Tekst("SR_VL_ZELFDE", "Precies het bestand waarop gereageerd is:") + "\n" + string.Join("\n", regels)
                : Tekst("SR_VL_ANDERS", "Dit is niet het bestand dat met Confirm verzonden is (of het is gewijzigd).");
        }
    }
}
