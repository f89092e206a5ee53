using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObneVio
{
    // ============================================================
    //  Knipperende tekstcursor
    //  Laat Windows de cursor niet knipperen (knippertijd oneindig)
    //  of draait het programma in een terminalsessie, dan laat deze
    //  klasse de cursor van een tekstveld zelf knipperen op een rustig
    //  tempo (HideCaret/ShowCaret). Bij toetsaanslagen en muisklikken
    //  wordt de cursor getoond en begint het tempo opnieuw.
    // ============================================================
    public static class Knippercursor
    {
        /// <summary>
        /// Win32 returns this value from GetCaretBlinkTime when caret blinking is switched off.
        /// </summary>
        private const uint ONEINDIG = 0xFFFFFFFF;
        private const int TEMPO_MS = 530;     // ±het uitgangsinterval

        [DllImport("user32.dll")] private static extern uint GetCaretBlinkTime();
        [DllImport("user32.dll")] private static extern bool HideCaret(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowCaret(IntPtr hWnd);

        /// <summary>
        /// True als Windows de cursor niet laat knipperen (knippertijd
        /// oneindig) of als het programma in een terminalsessie draait.
        /// </summary>
        public static bool WindowsKnippertNiet
        {
            get
            {
                try
                {
                    return GetCaretBlinkTime() == ONEINDIG
                           || SystemInformation.TerminalServerSession;
                }
                catch (Exception)
                {
                    // If the query fails, Windows is assumed to blink the caret itself and no
                    // timer is started.
                    return false;
                }
            }
        }

        /// <summary>
        /// Laat de cursor van veld knipperen, om de TEMPO_MS ms
        /// afwisselend verborgen (HideCaret) en getoond (ShowCaret),
        /// zolang het veld de focus heeft en Windows zelf niet knippert.
        /// Bij een toetsaanslag of muisklik wordt de cursor getoond en
        /// begint het tempo opnieuw.
        /// </summary>
        public static void Koppel(TextBoxBase veld)
        {
            if (veld == null)
                return;
            Timer tik = new Timer();
            tik.Interval = TEMPO_MS;
            // HideCaret calls add up, so this flag makes sure each hide is matched by exactly one
            // ShowCaret.
            bool verborgen = false;

            // Cursor weer tonen als hij door ons verborgen is.
            Action toon = () => { if (verborgen && veld.IsHandleCreated) { ShowCaret(veld.Handle); verborgen = false; } };

            tik.Tick += delegate
            {
                // Stop and show the caret once the field loses its handle or focus, so it is never
                // left hidden.
                if (!veld.IsHandleCreated || !veld.Focused)
                {
                    tik.Stop();
                    toon();
                    return;
                }
                if (verborgen)
                    toon();
                else
                {
                    HideCaret(veld.Handle);
                    verborgen = true;
                }
            };

            veld.GotFocus += delegate
            {
                if (WindowsKnippertNiet)
                {
                    // Each focus period starts visible because LostFocus has already shown the
                    // caret.
                    verborgen = false;
                    tik.Start();
                }
            };
            veld.LostFocus += delegate
            {
                tik.Stop();
                toon();
            };
            veld.KeyDown += delegate
            {
                // Toetsaanslag toont de cursor en herstart het tempo.
                if (tik.Enabled)
                {
                    toon();
                    // Stop then Start restarts the interval, so the caret stays visible a full 530
                    // ms after input.
                    tik.Stop();
                    tik.Start();
                }
            };
            veld.MouseDown += delegate
            {
                if (tik.Enabled)
                {
                    toon();
                    tik.Stop();
                    tik.Start();
                }
            };
            veld.Disposed += delegate { tik.Dispose(); };

            // A field that already has focus gets no GotFocus event, so the timer is started here.
            if (veld.Focused && WindowsKnippertNiet)
                tik.Start();
        }
    }
}
