/*
 * A checklist dialog for getting started with Confirm. Each Stapregel adds a button whose text
 * shows ✓ or ○ from Wachtwoordportaal.StapKlaar. Clicking it runs that step's action and then
 * refreshes the same button's mark. Toon may first record an automatic showing, then runs the
 * dialog modally, and calls StartBijwerken once it returns.
 */
using System;
using System.Windows.Forms;
using ObneVio;
using Stap = ObneVio.Wachtwoordportaal.StartStap;

namespace RalviTra
{
    /// <summary>Aan de slag met Confirm: de stappen met hun stand, elk met de knop die hem zet.</summary>
    internal class ConfirmStartForm : Dialoog
    {
        private readonly Form1 eigenaar;

        private ConfirmStartForm(Form1 eigenaar) : base(Tekst("SR_START_KNOP", "Aan de slag..."), 560, 330)
        {
            this.eigenaar = eigenaar;
            Stapregel(Stap.Overeenkomst, Tekst("SR_START_OVEREENKOMST", "De verwerkersovereenkomst en wat Confirm doet"), () =>
            {
                // The agreement dialog opens only if the owner reports the portal ready and
                // agreement is still open.
                if (eigenaar.PortaalKlaarVoorGebruik() && Wachtwoordportaal.ConfirmAkkoordNodig()) ConfirmAkkoordForm.Toon(this);
            });
            Stapregel(Stap.Sleutel, Tekst("SR_START_SLEUTEL", "Het organisatiewachtwoord"), () => eigenaar.OrgZorg(false));
            // The button's lambda captures adres, which is assigned only after the button is
            // added, so the address box sits below its button. A click can only come after the
            // constructor has finished.
            TextBox adres = null;
            Stapregel(Stap.Proefrit, Tekst("SR_START_PROEFRIT", "Een proefrit naar uzelf"), () =>
            {
                string link, melding;
                // The trimmed address goes into a mailto link. The link is escaped with
                // Uri.EscapeDataString so characters such as & or ? stay inside the body.
                if (Wachtwoordportaal.ProefritMaken(adres.Text, out link, out melding))
                    FB.Start_url("mailto:" + adres.Text.Trim() + "?subject=Evriza%20Confirm&body=" + Uri.EscapeDataString(link));
                else MessageBox.Show(this, melding, Text);
            });
            adres = Voeg(new TextBox { Text = FB.linivar("Profiler", "LastEmail", "") });
            Stapregel(Stap.CollegasKlanten, Tekst("SR_START_COLLEGAS", "Collega's en klanten vertellen"), Wachtwoordportaal.ZetCollegasKlanten);
            Stapregel(Stap.Bevestigingen, Tekst("SR_CONFIRM_KNOP", "Bevestigingen"), () => { Close(); eigenaar.ToonBevestigingen(); });
            Knop(Tekst("knpsluiten", "Sluiten"), DialogResult.Cancel);
        }

        private void Stapregel(Stap stap, string tekst, Action doe)
        {
            Button knop = Voeg(new Button { AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
            // The mark is recomputed from the stored step state, not from whether the action
            // returned normally.
            Action stand = () => knop.Text = (Wachtwoordportaal.StapKlaar(stap) ? "✓  " : "○  ") + tekst;
            stand();
            // The refresh is skipped when the action has disposed the form.
            knop.Click += (s, e) => { doe(); if (!IsDisposed) stand(); };
        }

        /// <summary>Toont de stappen; vanzelf (bij de start) telt mee in hoe vaak ze getoond zijn.</summary>
        public static void Toon(Form1 eigenaar, bool vanzelf)
        {
            // An automatic showing is recorded before the dialog opens, while a manual one is not
            // recorded.
            if (vanzelf) Wachtwoordportaal.StartIsGetoond();
            using (ConfirmStartForm f = new ConfirmStartForm(eigenaar)) f.ShowDialog(eigenaar);
            // Runs after the dialog closes, whichever button closed it.
            Wachtwoordportaal.StartBijwerken();
        }

        /// <summary>De rondleiding van Confirm loopt verder langs dezelfde stappen.</summary>
        public static void ToonRondleiding(Form1 eigenaar) { Toon(eigenaar, false); }
    }
}
