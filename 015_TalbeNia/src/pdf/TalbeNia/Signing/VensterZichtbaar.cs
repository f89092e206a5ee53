/*
 * Restores a minimized form and recentres it on its screen's working area when it does not fit
 * inside. It then activates the form and swallows any exception.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalbeNia
{
    /// <summary>Zorgt dat een venster echt te zien is: niet geminimaliseerd, binnen het scherm en actief.</summary>
    public static class VensterZichtbaar
    {
        public static void Maak(Form venster)
        {
            try
            {
                if (venster.WindowState == FormWindowState.Minimized) venster.WindowState = FormWindowState.Normal;
                Rectangle werk = Screen.FromControl(venster).WorkingArea;
                // Example: on a 1920×1040 working area, an 800×600 window goes to left+560,
                // top+220. When the window is larger than the area, Math.Max pins it to the
                // top-left corner.
                if (!werk.Contains(venster.Bounds))
                    venster.Location = new Point(werk.Left + Math.Max(0, (werk.Width - venster.Width) / 2),
                                                 werk.Top + Math.Max(0, (werk.Height - venster.Height) / 2));
                venster.Activate();
            }
            catch (Exception) { }
        }
    }
}
