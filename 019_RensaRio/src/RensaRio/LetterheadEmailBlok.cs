using System;
using System.Drawing;
using System.Windows.Forms;
using ObneVio;

namespace RensaRio
{
    /// <summary>
    /// The message half of a letterhead set. It holds a switch for the set's own
    /// e-mail message, a button to edit that message and a read-only preview of
    /// its first lines. The switch is stored under the set's options.
    /// </summary>
    public sealed class LetterheadEmailBlok : Panel
    {
        public event EventHandler Gewijzigd;

        private readonly Label _kop = new Label();
        private readonly CheckBox _aan = new CheckBox();
        private readonly Button _bewerk = new Button();
        private readonly Label _voorbeeld = new Label();

        private string _set = "";
        /// <summary>
        /// True while the controls are filled from stored settings, so CheckedChanged neither
        /// writes back nor opens the editor.
        /// </summary>
        private bool _vullen;

        public LetterheadEmailBlok()
        {
            // The caller decides where it sits. The size is fixed.
            Size = new Size(560, 128);

            _kop.Font = new Font(SystemFonts.DefaultFont.FontFamily, 8.25f, FontStyle.Bold);
            _kop.SetBounds(0, 0, 560, 16);

            _aan.SetBounds(0, 22, 360, 20);
            _aan.CheckedChanged += (s, e) => { if (!_vullen) Bewaar(); };

            _bewerk.SetBounds(370, 19, 180, 26);
            _bewerk.Click += (s, e) => Bewerk();

            // The first lines of the set's message. Read-only: clicking it opens
            // the editor.
            _voorbeeld.SetBounds(0, 50, 550, 74);
            _voorbeeld.ForeColor = Color.FromArgb(100, 100, 110);
            _voorbeeld.BackColor = Color.White;
            _voorbeeld.BorderStyle = BorderStyle.FixedSingle;
            _voorbeeld.Padding = new Padding(6, 4, 6, 4);
            // Message text may contain '&'. It is shown literally and is not turned into an
            // access-key underline.
            _voorbeeld.UseMnemonic = false;
            _voorbeeld.AutoEllipsis = true;
            _voorbeeld.Cursor = Cursors.Hand;
            _voorbeeld.Click += (s, e) => Bewerk();

            Controls.AddRange(new Control[] { _kop, _aan, _bewerk, _voorbeeld });
            Vertaal();
        }

        private static string T(string sleutel, string terugval)
        {
            var t = Lang.Get(sleutel);
            return !String.IsNullOrEmpty(t) ? t : terugval;
        }

        public void Vertaal()
        {
            _kop.Text = T("LH_EMAIL_KOP", "E-mailbericht");
            _aan.Text = T("LH_EMAIL_AAN", "Eigen e-mailbericht voor deze set gebruiken");
            _bewerk.Text = T("LH_EMAIL_BEWERK", "E-mailbericht bewerken...");
        }

        /// <summary>
        /// Shows the message for one set, whether or not it yet has a message of
        /// its own. Nothing is written by this call.
        /// </summary>
        public void Toon(string setNaam, bool bewerkbaar)
        {
            _set = setNaam ?? "";
            _vullen = true;
            try
            {
                // Without a set name the switch is off. Only the stored value "1" counts as on,
                // and a missing key reads as "0".
                _aan.Checked = _set.Length > 0 &&
                    FB.linivar("Overlay_DB\\Set_Opt\\" + _set, "UseTemplate", "0") == "1";
                Enabled = bewerkbaar && _set.Length > 0;
                ZetVoorbeeld();
            }
            catch (Exception) { }
            finally { _vullen = false; }
        }

        private void ZetVoorbeeld()
        {
            var tekst = EmailSjabloon.Begin(_set, 5);
            _voorbeeld.Text = tekst.Length > 0
                ? tekst
                : T("LH_EMAIL_GEEN", "Nog geen eigen bericht: het standaardbericht van de taal geldt. Klik om er een te maken.");
            _bewerk.Enabled = true;
        }

        private void Bewaar()
        {
            if (_set.Length == 0) return;
            try
            {
                FB.winivar("Overlay_DB\\Set_Opt\\" + _set, "UseTemplate",
                    _aan.Checked ? "1" : "0");
                // The handler is copied first so an unsubscribe between the check and the call
                // cannot leave a null.
                var eind = Gewijzigd;
                if (eind != null) eind(this, EventArgs.Empty);
            }
            catch (Exception) { }

            // Switching it on declares that this set has its own message. If
            // there is none yet, the editor opens to write one.
            if (_aan.Checked && !EmailSjabloon.Bestaat(_set)) Bewerk();
        }

        /// <summary>
        /// Opens the per-set message for editing. When it was saved, the set's
        /// own message is switched on and the change is reported.
        /// </summary>
        private void Bewerk()
        {
            if (_set.Length == 0) return;
            if (EmailSjabloon.Bewerken(_set))
            {
                if (!_aan.Checked)
                {
                    // Setting Checked under _vullen keeps Bewaar from running, so the editor is
                    // not reopened; the value is written directly instead.
                    _vullen = true;
                    _aan.Checked = true;
                    _vullen = false;
                    FB.winivar("Overlay_DB\\Set_Opt\\" + _set, "UseTemplate", "1");
                }
                var eind = Gewijzigd;
                if (eind != null) eind(this, EventArgs.Empty);
            }
            // The preview is refreshed even when the editor was closed without saving.
            ZetVoorbeeld();
        }
    }
}
