/*
 * Looks for a card certificate and, while none is found, asks the user in a modal window whether
 * to search again or go on unsigned. ZoekMetVraag drives the loop: it searches with Zoek, and on
 * failure shows a new GeenKaartVenster, then reads its Keuze once ShowDialog returns.
 * KaartVraagTeksten supplies the shown texts, and on first display the window pulls itself to the
 * front and flashes its taskbar button.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using TalbeNia;

namespace TalbeNia.Signing {
    /// <summary>
    /// Default texts; a caller may replace any field, and a null instance makes the window fall
    /// back to these defaults.
    /// </summary>
    public sealed class KaartVraagTeksten {
        public string Titel              = "Certificaat niet gevonden";
        public string Uitleg             = "Deze set ondertekent, maar er is geen kaart of USB-token gevonden.";
        public string Vraag              = "Plaats het certificaat en zoek opnieuw, of ga door zonder handtekening.";
        public string OpnieuwZoeken      = "Opnieuw zoeken";
        public string Doorgaan           = "Doorgaan zonder ondertekenen";
        public string NietsGevonden      = "Nog steeds geen kaart of certificaat gevonden.";
    }

    /// <summary>
    /// Venster dat verschijnt wanneer ondertekening aanstaat, maar er geen
    /// certificaat-kaart is gevonden. Vraagt om de kaart te plaatsen en
    /// opnieuw te zoeken, of door te gaan zonder ondertekenen.
    /// </summary>
    public sealed class GeenKaartVenster : Form {
        /// <summary>
        /// Starts as DoorgaanZonder, so closing the window in any way other than the search-again
        /// button means continuing without signing.
        /// </summary>
        public KaartKeuze Keuze { get; private set; }
        /// <summary>
        /// Stays empty until ZetNietsGevonden fills it with the message for a repeated, failed
        /// search.
        /// </summary>
        private readonly Label _fout = new Label();

        public GeenKaartVenster(KaartVraagTeksten teksten) {
            var t = teksten ?? new KaartVraagTeksten();

            Keuze = KaartKeuze.DoorgaanZonder;

            Text             = t.Titel;
            FormBorderStyle  = FormBorderStyle.FixedDialog;
            MinimizeBox      = false;
            MaximizeBox      = false;
            BackColor        = Color.White;
            Font             = new Font("Segoe UI", 9F);
            ClientSize       = new Size(470, 190);
            StartPosition    = FormStartPosition.CenterScreen;

            var lblUitleg = new Label {
                Text      = t.Uitleg,
                Bounds    = new Rectangle(16, 18, 438, 40),
                ForeColor = Color.FromArgb(40, 40, 45),
            };
            var lblVraag = new Label {
                Text      = t.Vraag,
                Bounds    = new Rectangle(16, 60, 438, 40),
                ForeColor = Color.FromArgb(80, 80, 90),
            };
            _fout.Bounds    = new Rectangle(16, 102, 438, 20);
            _fout.ForeColor = Color.FromArgb(168, 76, 0);

            var knopOpnieuw   = new Button { Text = t.OpnieuwZoeken, Bounds = new Rectangle(16, 134, 150, 32) };
            var knopDoorgaan  = new Button { Text = t.Doorgaan,      Bounds = new Rectangle(224, 134, 230, 32) };
            // Setting DialogResult closes the modal window; Keuze records which button was used so
            // the caller can read it afterwards.
            knopOpnieuw.Click += (s, e) => { Keuze = KaartKeuze.OpnieuwZoeken;   DialogResult = DialogResult.Retry;  };
            knopDoorgaan.Click += (s, e) => { Keuze = KaartKeuze.DoorgaanZonder; DialogResult = DialogResult.Ignore; };

            Controls.AddRange(new Control[] { lblUitleg, lblVraag, _fout, knopOpnieuw, knopDoorgaan });
            // Enter searches again and Escape continues without signing.
            AcceptButton = knopOpnieuw;
            CancelButton = knopDoorgaan;

            TopMost      = true;
            ShowInTaskbar = true;
            // Only after the window is first shown is VensterZichtbaar.Maak called on it, followed
            // by NaarVoren.
            Shown += (s, e) => { VensterZichtbaar.Maak(this); NaarVoren(); };
        }

        /// <summary>
        /// Null clears the message.
        /// </summary>
        public void ZetNietsGevonden(string tekst) { _fout.Text = tekst ?? ""; }

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern void SwitchToThisWindow(IntPtr hWnd, bool altTab);
        [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
        [StructLayout(LayoutKind.Sequential)] private struct FLASHWINFO {
            public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout;
        }

        private void NaarVoren() {
            // Any exception from the focus or flash calls is swallowed, so a failed attempt never
            // stops the dialog.
            try {
                // Tot drie keer proberen het venster naar de voorgrond te halen, tot het de focus heeft.
                for (int i = 0; i < 3; i++) {
                    Activate(); BringToFront();
                    SetForegroundWindow(Handle); SwitchToThisWindow(Handle, true);
                    // Stops as soon as the window holds focus; otherwise pending messages are
                    // processed and it waits 120 ms, so at most three rounds are spent.
                    if (ContainsFocus) break;
                    Application.DoEvents();
                    Thread.Sleep(120);
                }
                // Daarna laten knipperen in de taakbalk, zodat u het niet mist.
                var fi = new FLASHWINFO {
                    cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                    hwnd = Handle, dwFlags = 3 /*FLASHW_ALL*/, uCount = 5, dwTimeout = 0 };
                // Flags 3 flashes both caption and taskbar button, five times, with dwTimeout 0
                // giving the default blink rate.
                FlashWindowEx(ref fi);
            } catch { }
        }

        /// <summary>
        /// Toont het venster zolang de kaart ontbreekt, tot die er is of
        /// tot er op “Doorgaan” is gedrukt. Geeft null terug bij doorgaan.
        /// vingerafdruk: het gezochte certificaat; leeg = het eerste dat gevonden wordt.
        /// </summary>
        public static Pkcs11Certificaat ZoekMetVraag(IWin32Window eigenaar, string vingerafdruk, KaartVraagTeksten teksten) {
            // A search that still fails after the twentieth retry press also returns null, just
            // like continuing.
            const int maxPogingen = 20;
            for (int attempt=0; attempt<maxPogingen; attempt++) {
                var k = Zoek(vingerafdruk);
                if (k != null) return k;

                using (var f = new GeenKaartVenster(teksten)) {
                    // From the second round on the not-found message is shown; with null texts the
                    // window uses its defaults and gets no such message.
                    if (attempt>0 && teksten!=null) f.ZetNietsGevonden(teksten.NietsGevonden);
                    f.ShowDialog(eigenaar);
                    if (f.Keuze == KaartKeuze.DoorgaanZonder) return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Without a thumbprint the first available card certificate wins; otherwise only one whose
        /// thumbprint matches ignoring case, with spaces not stripped, unlike
        /// CertStore.ByThumbprint. Any exception counts as not found.
        /// </summary>
        private static Pkcs11Certificaat Zoek(string vingerafdruk) {
            try {
                foreach (var k in KaartOndertekening.Beschikbaar(null)) {
                    if (String.IsNullOrEmpty(vingerafdruk))    return k;
                    if (k.Certificaat != null &&
                        k.Certificaat.Thumbprint != null &&
                        k.Certificaat.Thumbprint.Equals(vingerafdruk, StringComparison.OrdinalIgnoreCase))
                                                                return k;
                }
            } catch { }
            return null;
        }
    }
}
