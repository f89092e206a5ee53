using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ObneVio
{
    /// <summary>
    /// Afbeeldingen inladen zonder het bestand vast te houden. Image.FromFile houdt het bestand
    /// open zolang de afbeelding bestaat; hier wordt een kopie in het geheugen gemaakt en het
    /// bestand meteen weer losgelaten.
    /// </summary>
    public static class Afbeelding
    {
        /// <summary>
        /// Een afbeelding uit een bestand, of null als het pad leeg is, het bestand
        /// niet bestaat of geen geldige afbeelding is.
        /// </summary>
        public static Image Laad(string pad)
        {
            if (string.IsNullOrEmpty(pad)) return null;
            try
            {
                if (!File.Exists(pad)) return null;

                // FileShare.ReadWrite allows opening a file that another program still has open
                // for writing.
                using (var stroom = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var gelezen = Image.FromStream(stroom, false, true))
                {
                    // An image from FromStream needs its stream for as long as it lives. Copying
                    // into a new Bitmap makes it independent of the stream closed at the end of
                    // the using.
                    return new Bitmap(gelezen);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Laadt een afbeelding in een PictureBox zonder het bestand vast te houden
        /// en ruimt de vorige afbeelding op.
        /// Geeft true terug als er iets is geladen.
        /// </summary>
        public static bool ZetIn(PictureBox vak, string pad)
        {
            if (vak == null) return false;
            Image nieuw = Laad(pad);
            Image vorig = vak.Image;
            vak.Image = nieuw;
            // ZetIn takes ownership of the previous image and disposes it, so callers must not
            // keep using it. It is disposed only after the box shows the new one.
            if (vorig != null && !ReferenceEquals(vorig, nieuw))
            {
                try { vorig.Dispose(); }
                catch (Exception) { }
            }
            return nieuw != null;
        }

        /// <summary>
        /// De maat van de afbeelding in het bestand, zonder de beeldgegevens te controleren.
        /// Size.Empty als het bestand niet bestaat of niet te lezen is.
        /// </summary>
        public static Size Maat(string pad)
        {
            if (string.IsNullOrEmpty(pad)) return Size.Empty;
            try
            {
                if (!File.Exists(pad)) return Size.Empty;

                // validateImageData false: only the header is read for width and height, so a
                // damaged file can still return a size here.
                using (var stroom = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var afbeelding = Image.FromStream(stroom, false, false))
                {
                    return new Size(afbeelding.Width, afbeelding.Height);
                }
            }
            catch (Exception)
            {
                return Size.Empty;
            }
        }
    }
}
