/*
 * Shows a modal Windows Forms dialog that asks for a smartcard PIN, shows card and certificate
 * details, and returns the entry as UTF-8 bytes. The constructor lays out every control from top
 * to bottom with a running y coordinate, then sizes the window to fit. Bevestig checks the length
 * against the token's minimum before it stores Pincode and closes with OK. The static Vraag wraps
 * construction and ShowDialog and returns null on any result other than OK. VensterPinVrager
 * exposes that through IPinVrager, together with a warning message box, and PinTeksten holds every
 * visible string with Dutch defaults that callers can replace field by field.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalbeNia.Signing
{
    /// <summary>
    /// Vraagt de pincode van de kaart en levert hem als byte-reeks af.
    /// </summary>
    public sealed class PinVenster : Form
    {
        /// <summary>
        /// Never null, because a null argument is replaced by default texts.
        /// </summary>
        private readonly PinTeksten _t;
        /// <summary>
        /// May be null; every use checks for that, and Bevestig then falls back to a minimum PIN
        /// length of 4.
        /// </summary>
        private readonly Pkcs11Token _token;
        private readonly TextBox _pin = new TextBox();
        /// <summary>
        /// Error line under the PIN box; Bevestig fills it, and every change to the PIN text
        /// empties it again.
        /// </summary>
        private readonly Label _fout = new Label();

        /// <summary>
        /// Set only by Bevestig after the length check, so it stays null when the dialog is
        /// cancelled or closed.
        /// </summary>
        public byte[] Pincode { get; private set; }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern void SwitchToThisWindow(IntPtr hWnd, bool altTab);

        /// <summary>
        /// Matches the Win32 FLASHWINFO layout field for field so it can be passed by reference to
        /// FlashWindowEx; cbSize must hold its own marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        public PinVenster(Pkcs11Token token, Pkcs11Certificaat cert, PinTeksten teksten)
        {
            _t = teksten ?? new PinTeksten();
            _token = token;

            Text = _t.Titel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(430, 300);

            // Running vertical position: each block adds its height plus a gap, and the final
            // value sets the window height.
            int y = 14;
            Controls.Add(new Label
            {
                Text = _t.Uitleg,
                Bounds = new Rectangle(16, y, 398, 40),
                ForeColor = Color.FromArgb(0x50, 0x50, 0x5A)
            });
            y += 46;

            // Regel returns the next y, so when cert is null the two certificate rows are left out
            // and everything below moves up.
            y = Regel(y, _t.Kaart, Kaartnaam(token));
            if (cert != null)
            {
                y = Regel(y, _t.Certificaat, cert.Naam);
                // Only the expiry date is shown, formatted as day-month-year.
                y = Regel(y, _t.Geldig, cert.Certificaat.NotAfter.ToString("dd-MM-yyyy"));
            }
            y += 6;

            var lbl = new Label { Text = _t.Pincode, Bounds = new Rectangle(16, y + 4, 90, 20) };
            Controls.Add(lbl);
            _pin.Bounds = new Rectangle(110, y, 180, 24);
            _pin.UseSystemPasswordChar = true;
            _pin.Font = new Font("Segoe UI", 11f);
            // A length limit is applied only for values from 1 to 63; a token that reports 0 or a
            // larger value leaves the box unlimited.
            if (token != null && token.MaxPinLengte > 0 && token.MaxPinLengte < 64)
                _pin.MaxLength = (int)token.MaxPinLengte;
            _pin.TextChanged += delegate { _fout.Text = ""; };
            Controls.Add(_pin);

            var tonen = new CheckBox
            {
                Text = _t.Tonen,
                Bounds = new Rectangle(300, y + 2, 120, 22),
                ForeColor = Color.FromArgb(0x50, 0x50, 0x5A)
            };
            tonen.CheckedChanged += delegate { _pin.UseSystemPasswordChar = !tonen.Checked; };
            Controls.Add(tonen);
            y += 32;

            // Waarschuwing over de resterende pogingen van de kaart.
            string waarschuwing = "";
            // The order decides which warning wins: blocked, then last attempt, then few attempts
            // left. Only one of them is shown.
            if (token != null && token.PinGeblokkeerd) waarschuwing = _t.Geblokkeerd;
            else if (token != null && token.LaatstePoging) waarschuwing = _t.LaatstePoging;
            else if (token != null && token.WeinigPogingenOver) waarschuwing = _t.WeinigOver;

            // When there is no warning, the same slot shows the one-prompt-per-batch hint, so the
            // layout below keeps nearly the same height.
            if (waarschuwing.Length > 0)
            {
                Controls.Add(new Label
                {
                    Text = waarschuwing,
                    Bounds = new Rectangle(16, y, 398, 34),
                    ForeColor = Color.FromArgb(0xA8, 0x4C, 0x00)
                });
                y += 38;
            }
            else
            {
                Controls.Add(new Label
                {
                    Text = _t.EenmaligPerStapel,
                    Bounds = new Rectangle(16, y, 398, 32),
                    ForeColor = Color.FromArgb(0x73, 0x73, 0x7D)
                });
                y += 36;
            }

            _fout.Bounds = new Rectangle(16, y, 398, 20);
            _fout.ForeColor = Color.FromArgb(0xBE, 0x32, 0x32);
            Controls.Add(_fout);
            y += 26;

            // DialogResult.None stops the click from closing the dialog, so Bevestig can reject a
            // short PIN and leave the dialog open.
            var ok = new Button
            {
                Text = _t.Ok,
                Bounds = new Rectangle(214, y, 100, 30),
                DialogResult = DialogResult.None
            };
            var nee = new Button
            {
                Text = _t.Annuleren,
                Bounds = new Rectangle(322, y, 92, 30),
                DialogResult = DialogResult.Cancel
            };
            ok.Click += delegate { Bevestig(); };
            Controls.Add(ok);
            Controls.Add(nee);
            // Enter runs Bevestig and Escape cancels.
            AcceptButton = ok;
            CancelButton = nee;

            // With a blocked card only Cancel stays usable, so Vraag returns null.
            if (token != null && token.PinGeblokkeerd) ok.Enabled = false;
            // The extra 44 leaves room for the 30-pixel buttons at y plus a margin.
            ClientSize = new Size(430, y + 44);

            // Zonder eigenaar-venster naar voren halen, anders raakt dit
            // scherm achter andere vensters.
            if (Owner == null)
            {
                // Keeps the form on top, in the taskbar and centred on the screen, so the prompt
                // can be found without a parent window.
                TopMost = true;
                ShowInTaskbar = true;
                StartPosition = FormStartPosition.CenterScreen;
                Shown += delegate { NaarVoren(); };
            }
            Shown += delegate { VensterZichtbaar.Maak(this); };
            FormClosed += delegate
            {
                // The text is replaced with asterisks and then cleared, so the box holds no PIN
                // text after closing.
                _pin.Text = new string('*', 32);
                _pin.Clear();
            };
        }

        /// <summary>
        /// Haalt het scherm naar voren en laat het in de taakbalk knipperen.
        /// Windows laat een programma zijn venster niet zomaar naar voren
        /// brengen, vandaar de herhaalde pogingen met SwitchToThisWindow.
        /// </summary>
        private void NaarVoren()
        {
            // Any exception while raising the window is swallowed, so a failure to get the focus
            // never stops the dialog.
            try
            {
                // Tries up to three rounds, 120 ms apart, and stops as soon as this form holds the
                // focus; DoEvents lets pending messages run between tries.
                for (int i = 0; i < 3; i++)
                {
                    Activate();
                    BringToFront();
                    SetForegroundWindow(Handle);
                    SwitchToThisWindow(Handle, true);
                    if (ContainsFocus) break;
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(120);
                }
                // Flashes caption and taskbar button five times (uCount); dwTimeout 0 uses the
                // default cursor blink rate.
                var fl = new FLASHWINFO
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                    hwnd = Handle,
                    dwFlags = 0x00000003u, // FLASHW_ALL
                    uCount = 5u,
                    dwTimeout = 0u
                };
                FlashWindowEx(ref fl);
                if (_pin != null) _pin.Focus();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns "-" when there is no token or when Leesbaar yields an empty text; the two
        /// profile texts are handed to Leesbaar.
        /// </summary>
        private string Kaartnaam(Pkcs11Token token)
        {
            if (token == null) return "-";
            string basis = Pkcs11Token.Leesbaar(token.Label, _t.ProfielVeilig, _t.ProfielGewoon);
            return basis.Length > 0 ? basis : "-";
        }

        /// <summary>
        /// Adds a grey caption ending in a colon at x 16 and a value label at x 110 that shortens
        /// long text with an ellipsis; returns y advanced by 24.
        /// </summary>
        private int Regel(int y, string kop, string waarde)
        {
            Controls.Add(new Label
            {
                Text = kop + ":",
                Bounds = new Rectangle(16, y, 90, 20),
                ForeColor = Color.FromArgb(0x73, 0x73, 0x7D)
            });
            Controls.Add(new Label
            {
                Text = waarde,
                Bounds = new Rectangle(110, y, 304, 20),
                AutoEllipsis = true
            });
            return y + 24;
        }

        private void Bevestig()
        {
            string p = _pin.Text;
            // With a token the minimum is at least 1, even if the token reports 0, and without a
            // token it is 4. For example, MinPinLengte 6 and "1234" shows TeKort and keeps the
            // dialog open.
            uint minimum = _token != null ? Math.Max(1u, _token.MinPinLengte) : 4u;
            if (p.Length < minimum) { _fout.Text = _t.TeKort; return; }

            // Als byte-reeks bewaren en het tekstvak overschrijven en leegmaken.
            Pincode = System.Text.Encoding.UTF8.GetBytes(p);
            // Same overwrite-then-clear step as on close, done here because the dialog closes with
            // OK right after.
            _pin.Text = new string('*', p.Length);
            _pin.Clear();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Builds, shows and disposes the dialog; returns the PIN bytes only when the dialog ended
        /// with OK, otherwise null.
        /// </summary>
        public static byte[] Vraag(IWin32Window eigenaar, Pkcs11Token token,
                                   Pkcs11Certificaat cert, PinTeksten teksten)
        {
            using (var venster = new PinVenster(token, cert, teksten))
            {
                return venster.ShowDialog(eigenaar) == DialogResult.OK ? venster.Pincode : null;
            }
        }
    }

    /// <summary>
    /// Standaard manier om een pincode te vragen: via het pincode-scherm,
    /// met meldingen in een berichtvenster.
    /// </summary>
    public sealed class VensterPinVrager : IPinVrager
    {
        /// <summary>
        /// Parent for both the PIN dialog and the message boxes; may be null.
        /// </summary>
        private readonly IWin32Window _eigenaar;
        private readonly PinTeksten _teksten;

        public VensterPinVrager(IWin32Window eigenaar, PinTeksten teksten)
        {
            _eigenaar = eigenaar;
            _teksten = teksten ?? new PinTeksten();
        }

        public byte[] Vraag(Pkcs11Token token, Pkcs11Certificaat cert)
        {
            // Each prompt uses the texts fixed when this object was constructed.
            return PinVenster.Vraag(_eigenaar, token, cert, _teksten);
        }

        /// <summary>
        /// Shows tekst in a warning box with only an OK button; any exception from showing it is
        /// swallowed.
        /// </summary>
        public void Melding(string tekst, string titel)
        {
            try
            {
                MessageBox.Show(_eigenaar, tekst, titel, MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
            }
            catch (Exception) { }
        }
    }

    /// <summary>De teksten van het pincode-scherm.</summary>
    public sealed class PinTeksten
    {
        /// <summary>
        /// Public mutable fields, so a caller can override single texts after construction.
        /// </summary>
        public string Titel = "Pincode van uw certificaat";
        public string Uitleg = "Uw handtekening wordt op de kaart gezet. De pincode blijft op deze pc en wordt nergens bewaard.";
        public string Kaart = "Kaart";
        public string Certificaat = "Certificaat";
        public string Geldig = "Geldig tot";
        public string Pincode = "Pincode";
        public string Ok = "Onderteken";
        public string Annuleren = "Annuleren";
        public string Tonen = "Pincode tonen";
        public string TeKort = "De pincode is te kort.";
        public string LaatstePoging = "Let op: dit is de laatste poging. Bij een fout wordt de kaart geblokkeerd.";
        public string WeinigOver = "Let op: er zijn nog maar weinig pogingen over voordat de kaart blokkeert.";
        public string Geblokkeerd = "De kaart is geblokkeerd. Deblokkeer hem met de PUK-code van uw uitgever.";
        public string EenmaligPerStapel = "U wordt hier één keer om gevraagd; alle documenten in deze reeks worden daarna ondertekend.";

        /// <summary>
        /// Both profile texts are passed to Pkcs11Token.Leesbaar when the card name is built.
        /// </summary>
        public string ProfielVeilig = "beveiligd profiel";
        public string ProfielGewoon = "standaardprofiel";
    }
}
