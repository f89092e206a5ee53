/*
 * Extends the standard color dialog so the caller can watch the color while it is edited. When the
 * dialog window initializes, the hook starts a 100 ms timer. Each tick reads the red, green and
 * blue fields and raises ColorChanged only when the color differs from the last one reported. The
 * timer is released when the window is destroyed or StopPreview is called.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PDFixer
{
    /// <summary>
    /// A ColorDialog that reports the color while the user is still picking it,
    /// before the dialog closes.
    /// </summary>
    internal class PreviewColorDialog : ColorDialog
    {
        // win32 color dialog control ids
        private const int COLOR_RED = 706;
        private const int COLOR_GREEN = 707;
        private const int COLOR_BLUE = 708;
        private const int WM_INITDIALOG = 0x0110;
        private const int WM_DESTROY = 0x0002;

        [DllImport("user32.dll")]
        private static extern uint GetDlgItemInt(IntPtr hDlg, int nIDDlgItem, out bool lpTranslated, bool bSigned);

        public event Action<Color> ColorChanged;

        private Timer _poll;
        private IntPtr _hwnd = IntPtr.Zero;
        private Color _last = Color.Empty;

        protected override IntPtr HookProc(IntPtr hWnd, int msg, IntPtr wparam, IntPtr lparam)
        {
            if (msg == WM_INITDIALOG)
            {
                _hwnd = hWnd;
                // Seeding with the starting color keeps the first tick from reporting it as a
                // change.
                _last = Color;
                _poll = new Timer { Interval = 100 };
                _poll.Tick += Poll;
                _poll.Start();
            }
            else if (msg == WM_DESTROY)
            {
                StopPreview();
            }
            return base.HookProc(hWnd, msg, wparam, lparam);
        }

        public void StopPreview()
        {
            // Returns early once stopped, so a second call is harmless.
            if (_poll == null) return;
            _poll.Stop();
            _poll.Dispose();
            _poll = null;
            _hwnd = IntPtr.Zero;
        }

        private void Poll(object sender, EventArgs e)
        {
            if (_hwnd == IntPtr.Zero) return;
            bool okR, okG, okB;
            uint r = GetDlgItemInt(_hwnd, COLOR_RED, out okR, false);
            uint g = GetDlgItemInt(_hwnd, COLOR_GREEN, out okG, false);
            uint b = GetDlgItemInt(_hwnd, COLOR_BLUE, out okB, false);
            // A field that is empty or mid-edit fails to parse, so that tick is skipped.
            if (!okR || !okG || !okB) return;
            // For example, red typed as 300 is ignored until it is back within 0 to 255.
            if (r > 255 || g > 255 || b > 255) return;
            Color c = Color.FromArgb((int)r, (int)g, (int)b);
            if (c == _last) return;
            _last = c;
            Action<Color> handler = ColorChanged;
            if (handler != null) handler(c);
        }
    }
}
