/*
 * Shows SendReady's trial dialogs with Windows Forms. Proefdialoog asks for one e-mail address
 * plus consent, enables the start button only while both are valid, and hands back the trimmed
 * address. Proefkeuze.Toon shows the choice screen, turns its dialog result into a Keuze, and
 * reports the screen and the choice through AanbodOphalen.Onboarding when Confirm is possible.
 * ConfirmUitleg shows either the pilot screen, which can lead to a mailto sign-up, or the Confirm
 * explanation. Every visible text goes through a private T lookup with a built-in Dutch fallback,
 * and the lookups, the logging and the checks in Toon catch their exceptions so the dialogs still
 * open.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ObneVio
{
    /// <summary>
    /// De proefdialoog van SendReady: u vult één e-mailadres in en gaat akkoord met het wissen van de
    /// proefgegevens na afloop; daarop maakt de server een proef aan op dat adres.
    /// </summary>
    public static class Proefdialoog
    {
        /// <summary>Vraagt om een e-mailadres voor een proef van dertig dagen vanaf nu.</summary>
        public static bool Vraag(string emailVooraf, out string email)
        {
            // The end date is taken from DateTime.Now before the second overload reads
            // DateTime.Now again. The remaining span is therefore a hair under 30 days, and the
            // ceiling in the overload turns it back into 30.
            return Vraag(emailVooraf, DateTime.Now.AddDays(30), out email);
        }

        /// <summary>
        /// Vraagt om een e-mailadres, met de einddatum van de proef erbij. Het aantal proefdagen in de
        /// uitleg is minstens één.
        /// </summary>
        public static bool Vraag(string emailVooraf, DateTime einde, out string email)
        {
            // This is set before anything else, so a cancelled dialog always leaves the out
            // parameter as an empty string rather than unassigned.
            email = "";
            // Partial days round up. For example, 29.2 days left gives 30. An end date already in
            // the past gives a negative number, which Math.Max lifts to 1.
            int dagen = Math.Max(1, (int)Math.Ceiling((einde - DateTime.Now).TotalDays));
            using (Form f = new Form())
            {
                f.Text = T("SR_PROEF_TITEL", "Evriza PDF SendReady proberen");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                // A chained assignment: both boxes are switched off in one statement.
                f.MaximizeBox = f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.TopMost = true;
                f.Font = SystemFonts.MessageBoxFont;
                // The size is fixed and every control below is placed with absolute SetBounds
                // inside these 560×356 pixels, so a longer translated text is cut off rather than
                // growing the form.
                f.ClientSize = new System.Drawing.Size(560, 356);

                Label uitleg = new Label();
                // In the fallback text, {0} is the fixed 14 days of grace after the trial and {1}
                // is the computed number of trial days. A translation must keep that same index
                // order.
                uitleg.Text = string.Format(T("SR_PROEF_UITLEG",
                    "Het wachtwoordportaal en Confirm werken via de server van Evriza. Daarvoor maakt de server een proef van {1} dagen aan op uw e-mailadres: zo herkent hij u op een tweede computer, stuurt hij één herinnering vóór het einde, en blijft alles staan als u binnen {0} dagen na afloop een licentie koopt. In het portaal is dit adres de licentiehouder.\n\nWat u in de proef vastlegt (adressen en wachtwoorden van ontvangers, bevestigingen en kijklinks) staat op die server. Koopt u geen licentie, dan wordt alles {0} dagen na afloop definitief gewist, ook op deze computer."),
                    14, dagen);
                uitleg.SetBounds(16, 14, 528, 150);

                Label tot = new Label();
                tot.Text = string.Format(T("SR_PROEF_TOT", "De proef loopt tot en met {0}."),
                    einde.ToString("d MMMM yyyy"));
                // A bold variant of the dialog font, so the end date stands out from the
                // explanation.
                tot.Font = new System.Drawing.Font(f.Font, System.Drawing.FontStyle.Bold);
                tot.SetBounds(16, 166, 528, 22);

                Label vraag = new Label();
                vraag.Text = T("SR_PROEF_EMAIL", "Uw e-mailadres (de proef komt op dit adres te staan):");
                vraag.SetBounds(16, 196, 528, 20);
                TextBox vak = new TextBox();
                // Only the first address of a possibly multi-address field is put into the box. A
                // field with no '@' at all is shown whole, so the user sees what was there.
                vak.Text = EersteAdres(emailVooraf);
                vak.SetBounds(16, 218, 528, 24);

                CheckBox akkoord = new CheckBox();
                akkoord.Text = T("SR_PROEF_AKKOORD", "Ik heb dit gelezen en ga ermee akkoord dat de proefgegevens na afloop worden gewist.");
                akkoord.SetBounds(16, 254, 528, 44);
                akkoord.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
                akkoord.TextAlign = System.Drawing.ContentAlignment.TopLeft;

                Button ok = new Button();
                ok.Text = T("SR_PROEF_START", "Proef starten");
                ok.SetBounds(324, 314, 110, 28);
                ok.DialogResult = DialogResult.OK;
                // The button starts disabled because the checkbox starts unchecked. Only the
                // geldig handler below can enable it.
                ok.Enabled = false;
                Button nee = new Button();
                nee.Text = T("SR_PROEF_ANNULEER", "Annuleren");
                nee.SetBounds(444, 314, 100, 28);
                nee.DialogResult = DialogResult.Cancel;

                // The same handler is re-run on every tick of the checkbox and every keystroke, so
                // the button reflects both conditions at all times. For example, a checked box
                // with "jan@mail" stays disabled because there is no dot after the '@'.
                EventHandler geldig = delegate { ok.Enabled = akkoord.Checked && Geldig(vak.Text); };
                akkoord.CheckedChanged += geldig;
                vak.TextChanged += geldig;

                f.Controls.AddRange(new Control[] { uitleg, tot, vraag, vak, akkoord, ok, nee });
                // Enter and Escape map to the two buttons. Because ok is disabled until the input
                // is valid, Enter is meant to start the trial only when the button itself could.
                f.AcceptButton = ok;
                f.CancelButton = nee;

                if (f.ShowDialog() == DialogResult.OK)
                {
                    // The text is validated again after OK, so a true result always carries an
                    // address that passes Geldig. On a false result after OK, email still holds
                    // the trimmed text.
                    email = vak.Text.Trim();
                    return Geldig(email);
                }
                return false;
            }
        }

        /// <summary>
        /// Het eerste e-mailadres uit een veld. In dat veld kunnen meer adressen staan, gescheiden door
        /// komma, puntkomma, spatie of tab; het eerste adres wint. Geen adres: de hele tekst.
        /// </summary>
        public static string EersteAdres(string s)
        {
            // Empty pieces are dropped, so separators in a row, such as ", " or ";;", do not yield
            // empty candidates. A null field becomes an empty array.
            string[] delen = (s ?? "").Split(new char[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string d in delen)
                if (d.IndexOf('@') > 0) return d.Trim();
            // Without any candidate the whole trimmed text comes back, so null gives "" and "geen
            // adres" stays "geen adres".
            return (s ?? "").Trim();
        }

        /// <summary>
        /// A minimal shape check: there must be text before the '@', text after it, a dot after the
        /// '@' with at least one character between them, and no space.
        /// </summary>
        private static bool Geldig(string s)
        {
            s = (s ?? "").Trim();
            int at = s.IndexOf('@');
            return at > 0 && at < s.Length - 1 && s.IndexOf('.', at) > at + 1 && s.IndexOf(' ') < 0;
        }

        /// <summary>
        /// Looks up the text for a key and falls back to the built-in Dutch text whenever the
        /// lookup throws or returns nothing usable.
        /// </summary>
        private static string T(string sleutel, string terugval)
        {
            try
            {
                string v = FB.trkw(sleutel);
                // A null, blank or "*" value, or one equal to the key itself, counts as
                // untranslated. Otherwise the literal two-character sequence backslash-n in the
                // stored text becomes a real line break.
                return (v == null || v.Trim() == "" || v == "*" || v == sleutel) ? terugval : v.Replace("\\n", "\n");
            }
            catch (Exception) { return terugval; }
        }
    }

    /// <summary>
    /// De keuze bij de proef: SendReady meteen gebruiken, of ook Confirm proberen, het
    /// wachtwoordportaal. Daarbij de uitleg van Confirm en, in de besloten pilot, de aanmelding per e-mail.
    /// </summary>
    public static class Proefkeuze
    {
        /// <summary>
        /// Only two outcomes exist: any way of leaving the choice screen other than the Confirm
        /// button counts as SendReady.
        /// </summary>
        public enum Keuze { SendReady, Confirm }

        public static Keuze Toon(IWin32Window eigenaar)
        {
            // If the check throws, Confirm stays unavailable and the screen is built without its
            // Confirm block and button.
            bool confirmMogelijk = false;
            try { confirmMogelijk = FB.ServerProefMogelijk(); } catch (Exception) { }
            // Zero, also after a failed lookup, makes Bouw leave out the end-date line.
            int dagenOver = 0;
            try { dagenOver = FB.SendReadyProefDagenOver(); } catch (Exception) { }

            // Without an owner window, the form is built to show in the taskbar and stay on top.
            using (Form f = Bouw(confirmMogelijk, dagenOver, eigenaar == null))
            {
                // The onboarding events are sent only when Confirm was offered, so a screen
                // without Confirm reports neither the showing nor the choice.
                if (confirmMogelijk) AanbodOphalen.Onboarding("proefkeuze_getoond");

                DialogResult r = eigenaar != null ? f.ShowDialog(eigenaar) : f.ShowDialog();
                // Only DialogResult.Yes, from the Confirm button, selects Confirm. OK from the
                // start button, Escape (also mapped to start) and closing the window all give
                // SendReady.
                Keuze k = r == DialogResult.Yes ? Keuze.Confirm : Keuze.SendReady;
                if (confirmMogelijk) AanbodOphalen.Onboarding(k == Keuze.Confirm ? "proefkeuze_confirm" : "proefkeuze_sendready");
                // The log line also records whether Confirm could be chosen at all. A failing log
                // is ignored so it cannot undo the choice.
                try { Wachtwoordportaal.Log("proefkeuze: " + (k == Keuze.Confirm ? "met Confirm" : "SendReady") + (confirmMogelijk ? "" : " (Confirm niet mogelijk)")); }
                catch (Exception) { }
                return k;
            }
        }

        /// <summary>
        /// De uitleg van Confirm. In de pilot toont dit het pilotscherm en opent bij aanmelden een
        /// e-mail; dan is de uitkomst altijd false. Anders true als u kiest voor "Confirm proberen...".
        /// </summary>
        public static bool ConfirmUitleg(IWin32Window eigenaar)
        {
            // In the pilot the ordinary explanation screen is skipped entirely.
            if (FB.ConfirmPilotAanbod())
            {
                DialogResult p;
                // The form is disposed before the sign-up mail is attempted, so only the message
                // box from PilotAanmelden can appear after it.
                using (Form fp = BouwConfirmPilot(eigenaar == null))
                {
                    p = eigenaar != null ? fp.ShowDialog(eigenaar) : fp.ShowDialog();
                }
                try { Wachtwoordportaal.Log("confirmuitleg pilot: " + (p == DialogResult.Yes ? "aanmelden" : "niet nu")); }
                catch (Exception) { }
                if (p == DialogResult.Yes) PilotAanmelden(eigenaar);
                // Signing up or not, the pilot path never starts a Confirm trial.
                return false;
            }

            DialogResult r;
            using (Form f = BouwConfirmUitleg(eigenaar == null))
            {
                r = eigenaar != null ? f.ShowDialog(eigenaar) : f.ShowDialog();
            }
            try { Wachtwoordportaal.Log("confirmuitleg: " + (r == DialogResult.Yes ? "proberen" : "niet nu")); }
            catch (Exception) { }
            // Yes comes only from the "Confirm proberen..." button. "Niet nu", Escape and closing
            // the window all give false.
            return r == DialogResult.Yes;
        }

        /// <summary>
        /// Het uitlegscherm van Confirm: wat het doet, de grens ervan en de proefrit.
        /// </summary>
        // Mono meet een label met MaximumSize op één regel, ook als het afbreekt: de kolom krijgt minstens de hoogte tot zijn onderste deel.
        private static void TotOnder(Form f, Control kolom)
        {
            // This runs at Load, after every control has been added, which is why the builders can
            // call TotOnder right after adding the empty column. The column must hold at least one
            // control by then. For example, a button row ending at 300 with bottom margin 0 gives
            // the column a minimum height of 300.
            f.Load += delegate { Control laatste = kolom.Controls[kolom.Controls.Count - 1]; kolom.MinimumSize = new System.Drawing.Size(0, laatste.Bottom + laatste.Margin.Bottom); };
        }

        private static Form BouwConfirmUitleg(bool losVenster)
        {
            Form f = new Form();
            Suitestijl.ZetVenster(f, SystemFonts.MessageBoxFont);
            f.Text = T("SR_PROEF_TITEL", "Evriza PDF SendReady proberen");
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MinimizeBox = false;
            f.MaximizeBox = false;
            // Without an owner the dialog gets its own taskbar entry and stays on top, as in the
            // other builders.
            f.ShowInTaskbar = losVenster;
            f.TopMost = losVenster;
            // The form grows and shrinks to its content, so the column and the wrapped labels
            // decide its size instead of a fixed ClientSize.
            f.AutoSize = true;
            f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            f.Padding = new Padding(20, 16, 20, 14);

            FlowLayoutPanel kolom = new FlowLayoutPanel();
            kolom.FlowDirection = FlowDirection.TopDown;
            kolom.WrapContents = false;
            kolom.AutoSize = true;
            kolom.Dock = DockStyle.Fill;
            kolom.BackColor = Suitestijl.Fond;
            f.Controls.Add(kolom);
            TotOnder(f, kolom);

            System.Drawing.Font gewoon = f.Font;
            // Three points larger and bold, used for the heading.
            System.Drawing.Font vet = new System.Drawing.Font(f.Font.FontFamily, f.Font.Size + 3f, System.Drawing.FontStyle.Bold);
            Action<string, System.Drawing.Font, System.Drawing.Color, int> tekst = delegate(string t, System.Drawing.Font font, System.Drawing.Color kleur, int boven)
            {
                // MaximumSize 500×0 makes the label wrap at 500 pixels with unlimited height. The
                // top margin sets the gap above each block.
                kolom.Controls.Add(new Label { Text = t, AutoSize = true, MaximumSize = new System.Drawing.Size(500, 0), Font = font, ForeColor = kleur, Margin = new Padding(0, boven, 0, 0) });
            };
            // Each bullet is its own left-to-right row: a bullet label, then a text label capped
            // at 480 pixels, so bullet and text together stay within the 500-pixel column.
            Action<string, string> punt = delegate(string sleutel, string terugval)
            {
                FlowLayoutPanel regel = new FlowLayoutPanel();
                regel.FlowDirection = FlowDirection.LeftToRight;
                regel.WrapContents = false;
                regel.AutoSize = true;
                regel.Margin = new Padding(0, 4, 0, 0);
                regel.Controls.Add(new Label { Text = "•", AutoSize = true, Font = gewoon, ForeColor = Suitestijl.Inkt, Margin = new Padding(4, 0, 4, 0) });
                regel.Controls.Add(new Label { Text = T(sleutel, terugval), AutoSize = true, MaximumSize = new System.Drawing.Size(480, 0), Font = gewoon, ForeColor = Suitestijl.Inkt, Margin = Padding.Empty });
                kolom.Controls.Add(regel);
            };

            tekst(T("SR_CONFIRMUITLEG_KOP", "Confirm: uw ontvanger reageert, en u ziet het terug"), vet, Suitestijl.Accent, 0);
            punt("SR_PROEFKEUZE_C1", "Uw ontvanger kiest zelf een wachtwoord, dat Evriza niet kent.");
            punt("SR_PROEFKEUZE_C2", "Uw ontvanger geeft met één klik akkoord op uw document.");
            punt("SR_PROEFKEUZE_C3", "Eenmalig: uw e-mailadres, de verwerkersovereenkomst en een organisatiewachtwoord.");

            tekst(T("SR_CONFIRMUITLEG_GRENS",
                "Goed om te weten: iedereen die bij de mailbox van de ontvanger kan, kan op de link klikken. "
                + "Moet een document ondertekend worden, dan is Confirm niet de weg. Confirm is geen "
                + "vertrouwensdienst: het document gaat niet via Evriza, dat alleen de reactie doorgeeft."),
                gewoon, Suitestijl.Grijs, 10);

            tekst(T("SR_CONFIRMUITLEG_PROEFRIT",
                "Daarna de proefrit: u opent de voorbeeldbrief zelf als ontvanger, hier in de browser, en "
                + "geeft akkoord. In Bevestigingen ziet u die reactie binnenkomen."),
                gewoon, Suitestijl.Inkt, 14);

            FlowLayoutPanel knoppen = new FlowLayoutPanel();
            // Right-to-left flow puts the first button added at the far right. The 500-pixel
            // minimum width pins the row to the text width, so the buttons line up with the right
            // edge of the texts.
            knoppen.FlowDirection = FlowDirection.RightToLeft;
            knoppen.AutoSize = true;
            knoppen.WrapContents = false;
            knoppen.Width = 500;
            knoppen.MinimumSize = new System.Drawing.Size(500, 0);
            knoppen.Margin = new Padding(0, 18, 0, 0);

            Button proberen = new Button();
            proberen.Text = T("SR_CONFIRMUITLEG_START", "Confirm proberen...");
            proberen.AutoSize = true;
            proberen.MinimumSize = new System.Drawing.Size(120, 30);
            proberen.Padding = new Padding(8, 0, 8, 0);
            proberen.DialogResult = DialogResult.Yes;
            proberen.FlatStyle = FlatStyle.Flat;
            proberen.BackColor = Suitestijl.Accent;
            proberen.ForeColor = System.Drawing.Color.White;
            proberen.FlatAppearance.BorderSize = 0;
            Button nee = new Button();
            nee.Text = T("SR_CONFIRMUITLEG_NIET", "Niet nu");
            nee.AutoSize = true;
            nee.MinimumSize = new System.Drawing.Size(100, 30);
            nee.Padding = new Padding(8, 0, 8, 0);
            nee.DialogResult = DialogResult.Cancel;
            // The right margin of 10 separates "Niet nu" from the button to its right, since it is
            // added second and lands on the left.
            nee.Margin = new Padding(0, 3, 10, 3);

            knoppen.Controls.Add(proberen);
            knoppen.Controls.Add(nee);
            kolom.Controls.Add(knoppen);

            // Enter triggers "Confirm proberen..." (Yes) and Escape triggers "Niet nu" (Cancel),
            // matching what ConfirmUitleg tests for.
            f.AcceptButton = proberen;
            f.CancelButton = nee;
            // Focus is set once the form is shown, so the accent button starts with the keyboard
            // focus.
            f.Shown += delegate { proberen.Focus(); };
            return f;
        }

        /// <summary>
        /// Het scherm in de besloten pilot: de uitleg van Confirm en de uitnodiging om u per e-mail aan te melden.
        /// </summary>
        private static Form BouwConfirmPilot(bool losVenster)
        {
            // The same layout as the explanation screen, but without the third bullet and with the
            // pilot text in place of the test-ride text.
            Form f = new Form();
            Suitestijl.ZetVenster(f, SystemFonts.MessageBoxFont);
            f.Text = T("SR_CONFIRMPILOT_TITEL", "SendReady Confirm: besloten pilot");
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MinimizeBox = false;
            f.MaximizeBox = false;
            f.ShowInTaskbar = losVenster;
            f.TopMost = losVenster;
            f.AutoSize = true;
            f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            f.Padding = new Padding(20, 16, 20, 14);

            FlowLayoutPanel kolom = new FlowLayoutPanel();
            kolom.FlowDirection = FlowDirection.TopDown;
            kolom.WrapContents = false;
            kolom.AutoSize = true;
            kolom.Dock = DockStyle.Fill;
            kolom.BackColor = Suitestijl.Fond;
            f.Controls.Add(kolom);
            TotOnder(f, kolom);

            System.Drawing.Font gewoon = f.Font;
            System.Drawing.Font vet = new System.Drawing.Font(f.Font.FontFamily, f.Font.Size + 3f, System.Drawing.FontStyle.Bold);
            Action<string, System.Drawing.Font, System.Drawing.Color, int> tekst = delegate(string t, System.Drawing.Font font, System.Drawing.Color kleur, int boven)
            {
                kolom.Controls.Add(new Label { Text = t, AutoSize = true, MaximumSize = new System.Drawing.Size(500, 0), Font = font, ForeColor = kleur, Margin = new Padding(0, boven, 0, 0) });
            };
            Action<string, string> punt = delegate(string sleutel, string terugval)
            {
                FlowLayoutPanel regel = new FlowLayoutPanel();
                regel.FlowDirection = FlowDirection.LeftToRight;
                regel.WrapContents = false;
                regel.AutoSize = true;
                regel.Margin = new Padding(0, 4, 0, 0);
                regel.Controls.Add(new Label { Text = "•", AutoSize = true, Font = gewoon, ForeColor = Suitestijl.Inkt, Margin = new Padding(4, 0, 4, 0) });
                regel.Controls.Add(new Label { Text = T(sleutel, terugval), AutoSize = true, MaximumSize = new System.Drawing.Size(480, 0), Font = gewoon, ForeColor = Suitestijl.Inkt, Margin = Padding.Empty });
                kolom.Controls.Add(regel);
            };

            tekst(T("SR_CONFIRMUITLEG_KOP", "Confirm: uw ontvanger reageert, en u ziet het terug"), vet, Suitestijl.Accent, 0);
            punt("SR_PROEFKEUZE_C1", "Uw ontvanger kiest zelf een wachtwoord, dat Evriza niet kent.");
            punt("SR_PROEFKEUZE_C2", "Uw ontvanger geeft met één klik akkoord op uw document.");
            tekst(T("SR_CONFIRMUITLEG_GRENS",
                "Goed om te weten: iedereen die bij de mailbox van de ontvanger kan, kan op de link klikken. "
                + "Moet een document ondertekend worden, dan is Confirm niet de weg. Confirm is geen "
                + "vertrouwensdienst: het document gaat niet via Evriza, dat alleen de reactie doorgeeft."),
                gewoon, Suitestijl.Grijs, 10);
            tekst(T("SR_CONFIRMPILOT_TEKST",
                "Confirm draait nu als besloten pilot bij een klein aantal kantoren en staat daarom niet op uw "
                + "licentie. Wilt u meedoen? Meld u aan per e-mail; wij nemen contact met u op."),
                gewoon, Suitestijl.Inkt, 14);

            FlowLayoutPanel knoppen = new FlowLayoutPanel();
            knoppen.FlowDirection = FlowDirection.RightToLeft;
            knoppen.AutoSize = true;
            knoppen.WrapContents = false;
            knoppen.Width = 500;
            knoppen.MinimumSize = new System.Drawing.Size(500, 0);
            knoppen.Margin = new Padding(0, 18, 0, 0);

            Button aanmelden = new Button();
            aanmelden.Text = T("SR_CONFIRMPILOT_KNOP", "Aanmelden voor de pilot...");
            aanmelden.AutoSize = true;
            aanmelden.MinimumSize = new System.Drawing.Size(120, 30);
            aanmelden.Padding = new Padding(8, 0, 8, 0);
            // Yes here means signing up, which ConfirmUitleg turns into a PilotAanmelden call.
            aanmelden.DialogResult = DialogResult.Yes;
            aanmelden.FlatStyle = FlatStyle.Flat;
            aanmelden.BackColor = Suitestijl.Accent;
            aanmelden.ForeColor = System.Drawing.Color.White;
            aanmelden.FlatAppearance.BorderSize = 0;
            Button nee = new Button();
            nee.Text = T("SR_CONFIRMUITLEG_NIET", "Niet nu");
            nee.AutoSize = true;
            nee.MinimumSize = new System.Drawing.Size(100, 30);
            nee.Padding = new Padding(8, 0, 8, 0);
            nee.DialogResult = DialogResult.Cancel;
            nee.Margin = new Padding(0, 3, 10, 3);

            knoppen.Controls.Add(aanmelden);
            knoppen.Controls.Add(nee);
            kolom.Controls.Add(knoppen);

            f.AcceptButton = aanmelden;
            f.CancelButton = nee;
            f.Shown += delegate { aanmelden.Focus(); };
            return f;
        }

        /// <summary>
        /// Opent een mail naar het pilotadres met een invulbaar bericht. Lukt het openen van het
        /// mailprogramma niet, dan komt het adres op het klembord met een melding.
        /// </summary>
        private static void PilotAanmelden(IWin32Window eigenaar)
        {
            string adres = EvrizaCloudLicense.ConfirmPilotAdres();
            string onderwerp = T("SR_CONFIRMPILOT_ONDERWERP", "Aanmelding pilot SendReady Confirm");
            // An escaped backslash-n in the stored text first becomes a real newline. Existing
            // CRLF pairs are reduced to LF before every LF becomes CRLF, so "a\r\nb\nc" ends up as
            // "a\r\nb\r\nc" with no doubled CR.
            string inhoud = T("SR_CONFIRMPILOT_MAILTEKST",
                    "Wij willen graag meedoen aan de pilot van SendReady Confirm.\n\n"
                    + "Kantoor:\nContactpersoon:\nTelefoon:\nAantal gebruikers van SendReady:")
                .Replace("\\n", "\n").Replace("\r\n", "\n").Replace("\n", "\r\n");
            try
            {
                // The subject and body are percent-encoded, so spaces, colons and the CRLF line
                // breaks (%0D%0A) survive in the mailto link. The address is inserted as it
                // stands.
                Process.Start("mailto:" + adres + "?subject=" + Uri.EscapeDataString(onderwerp)
                    + "&body=" + Uri.EscapeDataString(inhoud));
            }
            catch (Exception ex)
            {
                try { Wachtwoordportaal.Log("confirmuitleg pilot: mailprogramma niet te openen (" + ex.Message + ")"); }
                catch (Exception) { }
                // A failing clipboard is ignored. The message below still shows the address
                // itself.
                try { Clipboard.SetText(adres); } catch (Exception) { }
                string melding = T("SR_CONFIRMPILOT_GEENMAIL",
                        "Het mailprogramma kon niet worden geopend. Mail uw aanmelding naar {0}; het adres staat op het klembord.")
                    .Replace("{0}", adres);
                if (eigenaar != null) MessageBox.Show(eigenaar, melding, "SendReady Confirm");
                else MessageBox.Show(melding, "SendReady Confirm");
            }
        }

        /// <summary>
        /// Builds the choice screen. dagen controls the end-date line, and confirmMogelijk controls
        /// both the Confirm block and its button, so the screen can offer only Yes when that button
        /// exists.
        /// </summary>
        private static Form Bouw(bool confirmMogelijk, int dagen, bool losVenster)
        {
            Form f = new Form();
            {
                Suitestijl.ZetVenster(f, SystemFonts.MessageBoxFont);
                f.Text = T("SR_PROEF_TITEL", "Evriza PDF SendReady proberen");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = false;
                f.ShowInTaskbar = losVenster;
                f.TopMost = losVenster;
                f.AutoSize = true;
                f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                f.Padding = new Padding(20, 16, 20, 14);

                FlowLayoutPanel kolom = new FlowLayoutPanel();
                kolom.FlowDirection = FlowDirection.TopDown;
                kolom.WrapContents = false;
                kolom.AutoSize = true;
                kolom.Dock = DockStyle.Fill;
                kolom.BackColor = Suitestijl.Fond;
                f.Controls.Add(kolom);
                TotOnder(f, kolom);

                // Unlike the other builders, this helper returns the label it added, although the
                // calls below do not use it.
                Func<string, System.Drawing.Font, System.Drawing.Color, int, Label> tekst = delegate(string t, System.Drawing.Font font, System.Drawing.Color kleur, int boven)
                {
                    Label regel = new Label();
                    regel.Text = t;
                    regel.AutoSize = true;
                    regel.MaximumSize = new System.Drawing.Size(500, 0);
                    regel.Font = font;
                    regel.ForeColor = kleur;
                    regel.Margin = new Padding(0, boven, 0, 0);
                    kolom.Controls.Add(regel);
                    return regel;
                };

                System.Drawing.Font gewoon = f.Font;
                System.Drawing.Font vet = new System.Drawing.Font(f.Font, System.Drawing.FontStyle.Bold);
                System.Drawing.Font groot = new System.Drawing.Font(f.Font.FontFamily, f.Font.Size + 3f, System.Drawing.FontStyle.Bold);

                Action<string, string> punt = delegate(string sleutel, string terugval)
                {
                    FlowLayoutPanel regel = new FlowLayoutPanel();
                    regel.FlowDirection = FlowDirection.LeftToRight;
                    regel.WrapContents = false;
                    regel.AutoSize = true;
                    regel.Margin = new Padding(0, 4, 0, 0);
                    Label bullet = new Label();
                    bullet.Text = "•";
                    bullet.AutoSize = true;
                    bullet.Font = gewoon;
                    bullet.ForeColor = Suitestijl.Inkt;
                    bullet.Margin = new Padding(4, 0, 4, 0);
                    regel.Controls.Add(bullet);
                    Label txt = new Label();
                    txt.Text = T(sleutel, terugval);
                    txt.AutoSize = true;
                    txt.MaximumSize = new System.Drawing.Size(480, 0);
                    txt.Font = gewoon;
                    txt.ForeColor = Suitestijl.Inkt;
                    txt.Margin = Padding.Empty;
                    regel.Controls.Add(txt);
                    kolom.Controls.Add(regel);
                };

                tekst(T("SR_PROEFKEUZE_KOP", "SendReady staat aan - u kunt het meteen gebruiken"), groot, Suitestijl.Accent, 0);

                // The end date is counted from today's date, not from now. For example, 5
                // remaining days shown on 10 March read 15 March.
                if (dagen > 0)
                {
                    tekst(string.Format(T("SR_PROEF_TOT", "De proef loopt tot en met {0}."),
                        DateTime.Today.AddDays(dagen).ToString("d MMMM yyyy")), gewoon, Suitestijl.Grijs, 4);
                }

                tekst(T("SR_PROEFKEUZE_NU", "Zonder iets in te richten, ook zonder verbinding:"), vet, Suitestijl.Inkt, 14);
                punt("SR_PROEFKEUZE_P1", "Slim versturen: een label in uw document zet de mail klaar, met de juiste ontvangers en aanhef.");
                punt("SR_PROEFKEUZE_P2", "Een vast wachtwoord per ontvanger: de PDF gaat op slot, het wachtwoord geeft u zelf door.");

                // The Confirm explanation and the hint that Confirm can be tried later appear only
                // together with the Confirm button below.
                if (confirmMogelijk)
                {
                    tekst(T("SR_PROEFKEUZE_CONF_KOP", "Ook Confirm proberen? Daarvoor richt u eerst het wachtwoordportaal in."), vet, Suitestijl.Inkt, 16);
                    punt("SR_PROEFKEUZE_C1", "Uw ontvanger kiest zelf een wachtwoord, dat Evriza niet kent.");
                    punt("SR_PROEFKEUZE_C2", "Uw ontvanger geeft met één klik akkoord op uw document.");
                    punt("SR_PROEFKEUZE_C3", "Eenmalig: uw e-mailadres, de verwerkersovereenkomst en een organisatiewachtwoord.");
                    tekst(string.Format(T("SR_PROEFKEUZE_LATER",
                            "Confirm kunt u ook later proberen, zolang de proef loopt: in SendReady via \"{0}\". Het stopt op dezelfde dag als SendReady."),
                        T("SR_CONFIRM_KNOP", "Bevestigingen")), gewoon, Suitestijl.Grijs, 12);
                }

                FlowLayoutPanel knoppen = new FlowLayoutPanel();
                knoppen.FlowDirection = FlowDirection.RightToLeft;
                knoppen.AutoSize = true;
                knoppen.WrapContents = false;
                knoppen.Width = 500;
                knoppen.MinimumSize = new System.Drawing.Size(500, 0);
                knoppen.Margin = new Padding(0, 18, 0, 0);

                Button start = new Button();
                start.Text = T("SR_PROEFKEUZE_START", "Begin met SendReady");
                start.AutoSize = true;
                start.MinimumSize = new System.Drawing.Size(120, 30);
                start.Padding = new Padding(8, 0, 8, 0);
                // OK from this button, like any result other than Yes, becomes Keuze.SendReady in
                // Toon.
                start.DialogResult = DialogResult.OK;
                start.FlatStyle = FlatStyle.Flat;
                start.BackColor = Suitestijl.Accent;
                start.ForeColor = System.Drawing.Color.White;
                start.FlatAppearance.BorderSize = 0;
                knoppen.Controls.Add(start);

                if (confirmMogelijk)
                {
                    Button proberen = new Button();
                    proberen.Text = T("SR_PROEFKEUZE_CONFIRM", "Ook Confirm proberen...");
                    proberen.AutoSize = true;
                    proberen.MinimumSize = new System.Drawing.Size(120, 30);
                    proberen.Padding = new Padding(8, 0, 8, 0);
                    // Yes is the only result that Toon turns into Keuze.Confirm.
                    proberen.DialogResult = DialogResult.Yes;
                    proberen.Margin = new Padding(0, 3, 10, 3);
                    knoppen.Controls.Add(proberen);
                }
                kolom.Controls.Add(knoppen);

                f.AcceptButton = start;
                // Both Enter and Escape press the start button, so leaving with the keyboard
                // always chooses SendReady.
                f.CancelButton = start;
                f.Shown += delegate { start.Focus(); };
            }
            return f;
        }

        /// <summary>
        /// Uses the same four conditions as the lookup in Proefdialoog to fall back to the built-in
        /// text, and also falls back when the lookup throws.
        /// </summary>
        private static string T(string sleutel, string terugval)
        {
            try
            {
                string v = FB.trkw(sleutel);
                return (v == null || v.Trim() == "" || v == "*" || v == sleutel) ? terugval : v.Replace("\n", "\n");
            }
            catch (Exception) { return terugval; }
        }
    }
}
