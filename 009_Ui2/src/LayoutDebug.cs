/*
 * Collects measurements for a layout diagnosis and appends them to a text log, without placing or
 * moving any control. BuildReport gathers the screens, the physical pixel size from the Win32
 * display settings, the scaling percentage stored in the registry, the form's bounds and the
 * positions of a top panel and a set of right-hand controls. It finishes with an overlap check
 * between those controls and the panel. Write then appends the report to a file under
 * LocalApplicationData, starting the file afresh once it grows past 200 KB. Every native call,
 * registry read and file step swallows its exceptions, so a failed measurement only leaves a line
 * out or returns an empty value.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PDFixer
{
    /// <summary>
    /// Diagnose voor het algemene UI-probleem: knoppen rechtsboven worden op een
    /// werkpc te ver naar rechts getekend.
    ///
    /// Dit bestand plaatst GEEN controles en past GEEN posities aan. Het
    /// meet alleen, zodat vastgesteld kan worden waar het mis gaat: welke DPI-
    /// schaal het wordt, hoe groot het fysieke beeldscherm is, en waar elk
    /// besturingselement daadwerkelijk komt te staan.
    /// </summary>
    internal static class LayoutDebug
    {
        // Systeemconstante "huidige instellingen" voor EnumDisplaySettings
        private const int ENUM_CURRENT_SETTINGS = -1;

        /// <summary>
        /// Uses the ANSI layout with 32-character name fields to match the ANSI EnumDisplaySettings
        /// import. The fields after the driver-size fields take the display variant of the
        /// structure (position, orientation, fixed output).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplaySettings(string lpszDeviceName,
            int iModeNum, ref DEVMODE lpDevMode);

        /// <summary>Waar het verslag staat (map %LOCALAPPDATA%\PDFixer).</summary>
        public static string LogPath
        {
            get
            {
                // Built afresh on every read from LocalApplicationData\PDFixer\layout_debug.txt.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PDFixer", "layout_debug.txt");
            }
        }

        /// <summary>
        /// Fysieke afmeting van het beeldscherm in echte pixels, ongeacht Windows-
        /// schaling. Geeft Size.Empty bij mislukken.
        /// </summary>
        public static Size GetPhysicalScreenSize()
        {
            try
            {
                DEVMODE m = new DEVMODE();
                // The API reads dmSize to know which structure version it is filling, so it must
                // be set before the call.
                m.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
                // A null device name with the current-settings mode asks for the mode of the
                // current display device; dmPelsWidth/Height are real pixels, untouched by DPI
                // virtualisation.
                if (EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref m))
                    return new Size(m.dmPelsWidth, m.dmPelsHeight);
            }
            catch { }
            // Reached when the call returns false or throws; callers test IsEmpty.
            return Size.Empty;
        }

        /// <summary>Schaalfactor die Windows in het register heeft ingesteld.</summary>
        private static int IngesteldeSchaal()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Control Panel\Desktop\WindowMetrics"))
                {
                    if (k != null)
                    {
                        // Only a DWORD value arrives as int; any other type, a missing key or a
                        // missing value all end in 0.
                        object v = k.GetValue("AppliedDPI");
                        if (v is int)
                        {
                            int dpi = (int)v;
                            // Converts DPI to a percentage against the 96 DPI baseline: 120 gives
                            // 125, 144 gives 150.
                            if (dpi > 0)
                                return (int)Math.Round(dpi * 100.0 / 96.0);
                        }
                    }
                }
            }
            catch { }
            // 0 means unknown, and BuildReport then omits the "ingesteld" part.
            return 0;
        }

        /// <summary>
        /// Zet alle relevante maten op een rijtje.
        /// Posities en breedtes zijn in clientcoordinaten van het venster.
        /// </summary>
        public static string BuildReport(Form form, float uiScale,
            Control topPanel, Control[] rightControls)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== PDFixer layout-diagnose ===");
            sb.AppendLine("Tijdstip            : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Versie              : " + Application.ProductVersion);

            // --- Scherm(en) en schalen -------------------------
            Screen scherm = Screen.FromControl(form);
            // Read once up front; it is Size.Empty when the native query failed, which suppresses
            // the physical-size and scaling lines below.
            Size fysiek = GetPhysicalScreenSize();

            try
            {
                Screen[] alle = Screen.AllScreens;
                // Marks the monitor whose DeviceName matches the one holding the form, so
                // multi-monitor setups show where the window sits.
                for (int i = 0; i < alle.Length; i++)
                    sb.AppendLine("Scherm " + (i + 1) + "             : " + RectStr(alle[i].Bounds)
                        + "  werkgebied=" + RectStr(alle[i].WorkingArea)
                        + (alle[i].Primary ? "  PRIMAIR" : "")
                        + (alle[i].DeviceName == scherm.DeviceName ? "  <- venster staat hier" : ""));
            }
            catch { }

            sb.AppendLine("Virtueel scherm     : " + scherm.Bounds.Width + " x " + scherm.Bounds.Height + "  (wat de app ziet)");
            sb.AppendLine("Werkgebied          : " + scherm.WorkingArea.Width + " x " + scherm.WorkingArea.Height);
            if (!fysiek.IsEmpty)
            {
                sb.AppendLine("Fysiek scherm       : " + fysiek.Width + " x " + fysiek.Height + "  (echte pixels)");
                // Guards the division below.
                if (scherm.Bounds.Width > 0)
                {
                    // Applied scaling is physical width over the width the app sees: 2560 real
                    // pixels shown as 1707 gives round(149.97) = 150%.
                    string schaal = "Windows-schaling    : " +
                        Math.Round(100.0 * fysiek.Width / scherm.Bounds.Width) + "%  (toegepast)";
                    int ingesteld = IngesteldeSchaal();
                    if (ingesteld > 0)
                        schaal += "  ingesteld=" + ingesteld + "%";
                    sb.AppendLine(schaal);
                }
            }

            sb.AppendLine("Proces-DPI          : " + ObneVio.Beeld.Dpi(form));
            sb.AppendLine("UI-schaalfactor     : " + uiScale.ToString("0.###") + "  (door PDFixer toegepast)");

            sb.AppendLine("Venster             : status=" + form.WindowState
                + "  bounds=" + RectStr(form.Bounds)
                + "  client=" + form.ClientSize.Width + "x" + form.ClientSize.Height);

            // --- Posities t.o.v. de bovenste / rechterrand -----
            sb.AppendLine("-- Posities (clientcoordinaten) --");

            if (topPanel != null)
                sb.AppendLine(Pad(topPanel.Name) + ": " + RectStr(topPanel.Bounds)
                    + "  rechterrand=" + topPanel.Right);

            // int.MaxValue marks "no control seen yet"; it survives only when the array is null or
            // holds only nulls.
            int rechtsesLinks = int.MaxValue;
            if (rightControls != null)
            {
                foreach (Control c in rightControls)
                {
                    if (c == null) continue;
                    sb.AppendLine(Pad(c.Name) + ": " + RectStr(c.Bounds)
                        + "  zichtbaar=" + c.Visible
                        + "  anchor=" + c.Anchor);
                    // Tracks the smallest Left, the left edge of the whole right-hand block.
                    // Invisible controls count too.
                    if (c.Left < rechtsesLinks)
                        rechtsesLinks = c.Left;
                }
            }

            if (topPanel != null && rechtsesLinks != int.MaxValue)
            {
                // With the panel's Right at 800 and the leftmost control at 760, 760 < 800 reports
                // OVERLAP!; at 800 or more it reports OK.
                bool overlap = rechtsesLinks < topPanel.Right;
                sb.AppendLine("Overlapcontrole     : linkerkant rechtsblok (" + rechtsesLinks
                    + ") " + (overlap ? "< " : ">= ") + "rechterrand bovenpaneel ("
                    + topPanel.Right + ")  ->  " + (overlap ? "OVERLAP!" : "OK"));
            }

            return sb.ToString();
        }

        /// <summary>Voegt het verslag toe aan %LOCALAPPDATA%\PDFixer\layout_debug.txt (boven 200 KB wordt het bestand eerst gewist).</summary>
        public static void Write(string report)
        {
            try
            {
                // Creates the PDFixer folder if needed; without it AppendAllText would fail on a
                // first run.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                // Te groot verslag wordt eerst verwijderd
                FileInfo info = new FileInfo(LogPath);
                // Deleting a file over 204800 bytes before appending keeps only the newest report
                // in it.
                if (info.Exists && info.Length > 200 * 1024) info.Delete();
                File.AppendAllText(LogPath, report + Environment.NewLine, Encoding.UTF8);
            }
            catch { }   // diagnose mag het programma nooit laten crashen
        }

        /// <summary>
        /// Formats as "(x,y wxh)", for example "(10,20 300x40)".
        /// </summary>
        private static string RectStr(Rectangle r)
        {
            return "(" + r.X + "," + r.Y + " " + r.Width + "x" + r.Height + ")";
        }

        private static string Pad(string name)
        {
            // Pads to 20 characters so the ": " separators line up; longer names are not cut. An
            // empty name prints as "(naamloos)".
            return string.IsNullOrEmpty(name) ? "(naamloos)".PadRight(20) : name.PadRight(20);
        }
    }
}
