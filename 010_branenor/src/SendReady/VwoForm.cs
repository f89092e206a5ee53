/*
 * Shows the data processing agreement in a read-only scrolling text box in two forms: with
 * Annuleren and Akkoord when no acceptance exists yet, or with only Sluiten and a line stating
 * when and by whom it was accepted. The static TekstVoor is the translation lookup that all the
 * SendReady dialogs use through Dialoog.Tekst.
 */
using System;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    /// <summary>De verwerkersovereenkomst van het wachtwoordportaal: lezen en accepteren, of na het akkoord alleen lezen.</summary>
    internal class VwoForm : Dialoog
    {
        /// <summary>
        /// Without acceptance data the dialog offers Akkoord; the caller treats DialogResult.OK as
        /// acceptance.
        /// </summary>
        public VwoForm(string tekst) : this(tekst, null, null) { }

        public VwoForm(string tekst, string akkoordOp, string door)
            : base(TekstVoor("SR_PORTAAL_VWO_KOP", "Verwerkersovereenkomst"), 620, 480)
        {
            // First reduces CRLF to LF, then turns every LF into the platform line break, so text
            // with either ending shows its breaks; without the first step a CRLF would become CR
            // plus CRLF.
            Voeg(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 340, Text = (tekst ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine) });
            // The read-only variant: returning here keeps the Akkoord button from ever being
            // added.
            if (akkoordOp != null)
            {
                Regel(string.Format(TekstVoor("SR_PORTAAL_VWO_AKKOORD_OP", "Geaccepteerd op {0} door {1}."), akkoordOp, door ?? ""));
                Knop(TekstVoor("knpsluiten", "Sluiten"), DialogResult.Cancel);
                return;
            }
            Knop(TekstVoor("SR_PORTAAL_VWO_NEE", "Annuleren"), DialogResult.Cancel);
            AcceptButton = Knop(TekstVoor("SR_PORTAAL_VWO_KNOP", "Akkoord"), DialogResult.OK);
        }

        /// <summary>Vertaalde schermtekst van SendReady, met terugval; '*', leeg of de sleutel zelf = terugval.</summary>
        public static string TekstVoor(string sleutel, string terugval)
        {
            string w = FB.trkw(sleutel);
            // A null, blank or "*" entry, or a key that comes back unchanged (no translation),
            // gives the fallback: with no entry for "knpsluiten" the text is "Sluiten".
            if (w == null || w.Trim() == "" || w == "*" || w == sleutel) return terugval;
            // A literal backslash-n in the table entry becomes a real line break.
            return w.Replace("\\n", Environment.NewLine);
        }
    }
}
