using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>
    /// Beelden decoderen naar BGRA-pixels en coderen als JPEG, via System.Drawing.
    /// </summary>
    internal static class Beelddecoder
    {
        /// <summary>
        /// Decodeert een beeldbestand (alles wat System.Drawing kan lezen: PNG, GIF, BMP,
        /// JPEG, TIFF) naar 32-bits BGRA-pixels.
        /// </summary>
        public static PdfiumRenderer.RauwBeeld NaarBgra(byte[] bron)
        {
            // Empty input throws before it reaches Image.FromStream.
            if (bron == null || bron.Length == 0) throw new PdfException("Leeg beeldbestand");
            using (MemoryStream ms = new MemoryStream(bron))
            using (Image img = Image.FromStream(ms))
            using (Bitmap bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb))
            {
                // met Graphics.DrawImage wordt ook geanimeerde GIF goed (frame 1),
                // en LockBits op een geïndexeerde bron is niet nodig
                using (Graphics g = Graphics.FromImage(bmp))
                    g.DrawImage(img, 0, 0, bmp.Width, bmp.Height);
                PdfiumRenderer.RauwBeeld rb = new PdfiumRenderer.RauwBeeld();
                rb.Breedte = bmp.Width; rb.Hoogte = bmp.Height; rb.Stride = bmp.Width * 4;
                rb.Pixels = new byte[rb.Stride * rb.Hoogte];
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // Each row is copied using the bitmap's own stride, so the result is packed at
                    // Width × 4 bytes per row. The byte order is B, G, R, A.
                    for (int y = 0; y < rb.Hoogte; y++)
                        Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), rb.Pixels, y * rb.Stride, rb.Stride);
                }
                finally { bmp.UnlockBits(bd); }
                return rb;
            }
        }

        /// <summary>
        /// Codeert een rasterbeeld als JPEG met de opgegeven kwaliteit (begrensd op 1-100).
        /// </summary>
        public static byte[] NaarJpeg(PdfiumRenderer.RauwBeeld beeld, int jpegKwaliteit)
        {
            using (Bitmap bron = PdfiumRenderer.NaarBitmap(beeld))
            using (Bitmap rgb = new Bitmap(bron.Width, bron.Height, PixelFormat.Format24bppRgb))
            using (MemoryStream ms = new MemoryStream())
            {
                // Drawing onto a 24-bit bitmap drops alpha, so the JPEG carries no transparency.
                using (Graphics g = Graphics.FromImage(rgb)) g.DrawImage(bron, 0, 0, bron.Width, bron.Height);
                ImageCodecInfo codec = null;
                foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                    if (c.FormatID == ImageFormat.Jpeg.Guid) codec = c;
                using (EncoderParameters ep = new EncoderParameters(1))
                {
                    // Example: 0 becomes 1 and 150 becomes 100.
                    ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Max(1, Math.Min(100, jpegKwaliteit)));
                    rgb.Save(ms, codec, ep);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Bewaart een beeld als bestand.
        /// </summary>
        public static void Bewaar(PdfiumRenderer.RauwBeeld beeld, string bestand, int jpegKwaliteit)
        {
            using (Bitmap bmp = PdfiumRenderer.NaarBitmap(beeld))
                PdfiumRenderer.BewaarBitmap(bmp, bestand, jpegKwaliteit);
        }
    }
}
