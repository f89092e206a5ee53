/*
 * Extension methods on Image for signature images: detecting any partly transparent pixel,
 * cropping a bitmap, and shrinking an image to fit a PictureBox. Crop and Fit2PictureBox dispose
 * the image they are given and return a new Bitmap, so callers must keep only the returned value.
 * HasTransparency leaves its input untouched and scans a temporary 32-bit ARGB copy.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace System.Drawing
{
    static class SignToolImageExtensions
    {

        public static unsafe bool HasTransparency(this Image image)
        {
            if (image is null)
                return false;

            // Redrawing into Format32bppArgb gives every pixel four bytes with alpha last,
            // whatever the source format, so the scan can step by 4 from offset 3.
            using (Bitmap tmpBitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(tmpBitmap))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;  // Replacing pixels
                    g.DrawImage(image, 0, 0, image.Width, image.Height);
                }
                BitmapData bmpData = tmpBitmap.LockBits(new Rectangle(0, 0, tmpBitmap.Width, tmpBitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                bool transparencyFound = false;

                try
                {
                    byte* scan0 = (byte*)bmpData.Scan0;

                    for (int row = 0; row < bmpData.Height; row++)
                    {
                        // Stride can include row padding, so each row starts at row * Stride
                        // rather than row * Width * 4.
                        byte* rowPtr = scan0 + (row * bmpData.Stride);

                        // We only need to check the Alpha layer,... since the next 3 bytes of each pixel (int) are unimportant.
                        for (var col = 3; col < bmpData.Width * 4; col+=4)
                        {
                            // Any alpha below 255 counts. For a 2-pixel-wide image, offsets 3 and
                            // 7 of each row are checked.
                            if (rowPtr[col] < 255)
                            {
                                transparencyFound = true; 
                                // Leaves both loops at once; the finally block still unlocks the
                                // bits.
                                goto done;
                            }
                        }
                    }
                }
                finally
                {
                    tmpBitmap.UnlockBits(bmpData);
                }
            done:
                return transparencyFound;

            }
        }

        /// <summary>
        /// Crop an image fast. This Method clones the image. Bitmap.Clone is alot of times faster than
        /// drawing one image on another.
        /// </summary>
        public static Bitmap Crop(this Image image, Rectangle selection)
        {
            // Only Bitmap offers Clone with a rectangle and pixel format, so other Image types are
            // rejected.
            if (!(image is Bitmap originalPicture))
                throw new ArgumentException("Must be a Bitmap");
            Bitmap newImage = originalPicture.Clone(selection, originalPicture.PixelFormat);
            image.Dispose();
            return newImage;
        }

        /// <summary>
        /// Fits Image in a given picture box
        /// </summary>
        public static Image Fit2PictureBox(this Image image, PictureBox picBox)
        {
            double divFactor = 1;
            var resX = (double)image.Width / picBox.Width;
            var resY = (double)image.Height / picBox.Height;

            // The larger ratio makes both sides fit, and clamping to 1 never enlarges. For an
            // 800x400 image in a 200x200 box, resX 4 and resY 2 give 4, so the result is 200x100.
            divFactor = resX < resY ? resY : resX;
            if (divFactor < 1)
                divFactor = 1;

            var fitBitmap = new Bitmap((int)(image.Width / divFactor), (int)(image.Height / divFactor));
            // Copies the source DPI onto the smaller bitmap.
            fitBitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            using (var gfx = Graphics.FromImage(fitBitmap))
            {
                gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gfx.DrawImage(image, new Rectangle(0, 0, fitBitmap.Width, fitBitmap.Height), new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
            }
            image.Dispose();
            return fitBitmap;
        }
    }
}
