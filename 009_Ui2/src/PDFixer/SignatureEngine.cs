using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PDFixer
{
    /// <summary>
    /// Maakt van een foto of scan van een handtekening een handtekening op een doorzichtige achtergrond.
    /// Het papier wordt per vak van het beeld gemeten (een foto is zelden overal even licht); wat
    /// donkerder is dan de drempel (Luminosity, in procenten van de papierkleur) wordt inkt, de rest
    /// doorzichtig. Daarna eventueel dikker (Thickness) en in de gekozen kleur.
    /// </summary>
    internal static class SignatureEngine
    {
        // Zo breed is de overgang van inkt naar papier (deel van de papierhelderheid): zachte randen.
        private const double Overgang = 0.12;

        /// <summary>
        /// Geeft het bewerkte beeld terug en geeft <paramref name="src"/> vrij, zoals
        /// Crop en Fit2PictureBox dat ook doen.
        /// </summary>
        public static Bitmap MakeTransparent(Bitmap src, SignatureSettings settings)
        {
            if (src == null) return null;
            if (settings == null) settings = SignatureSettings.Default;

            int w = src.Width, h = src.Height;
            var uit = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(uit))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, w, h, GraphicsUnit.Pixel);
            }
            src.Dispose();

            int[] px = Lees(uit);
            if (settings.Luminosity.Selected)
                ScheidInkt(px, w, h, settings.Luminosity.Value / 100.0);
            if (settings.Thickness > 0)
                MaakDikker(px, w, h, Math.Min(settings.Thickness, 2));
            if (settings.IsColorSelected)
            {
                int kleur = settings.Color.ToArgb() & 0x00FFFFFF;
                for (int i = 0; i < px.Length; i++)
                    px[i] = (px[i] & unchecked((int)0xFF000000)) | kleur;
            }
            Schrijf(uit, px);
            return uit;
        }

        private static int[] Lees(Bitmap b)
        {
            var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int[] px = new int[b.Width * b.Height];
                for (int y = 0; y < b.Height; y++)
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), px, y * b.Width, b.Width);
                return px;
            }
            finally { b.UnlockBits(data); }
        }

        private static void Schrijf(Bitmap b, int[] px)
        {
            var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < b.Height; y++)
                    Marshal.Copy(px, y * b.Width, IntPtr.Add(data.Scan0, y * data.Stride), b.Width);
            }
            finally { b.UnlockBits(data); }
        }

        private static double Helderheid(int p)
        {
            int a = (p >> 24) & 0xFF;
            if (a == 0) return 255;   // al doorzichtig: telt als papier
            double l = 0.299 * ((p >> 16) & 0xFF) + 0.587 * ((p >> 8) & 0xFF) + 0.114 * (p & 0xFF);
            return l * a / 255.0 + 255.0 * (255 - a) / 255.0;
        }

        /// <summary>Inkt houden, papier doorzichtig; de inktkleur wordt van het papier ontdaan.</summary>
        private static void ScheidInkt(int[] px, int w, int h, double drempel)
        {
            double[] lum = new double[px.Length];
            for (int i = 0; i < px.Length; i++) lum[i] = Helderheid(px[i]);
            double[] papier = Papier(lum, w, h);

            for (int i = 0; i < px.Length; i++)
            {
                double bg = Math.Max(papier[i], 1.0);
                double r = lum[i] / bg;
                double a = (drempel - r) / Overgang;
                if (a <= 0) { px[i] = 0; continue; }
                if (a > 1) a = 1;
                // Waargenomen = a*inkt + (1-a)*papier  ->  inkt terugrekenen.
                int p = px[i];
                int rr = Inkt((p >> 16) & 0xFF, a, bg);
                int gg = Inkt((p >> 8) & 0xFF, a, bg);
                int bb = Inkt(p & 0xFF, a, bg);
                int alfa = (int)Math.Round(a * 255);
                px[i] = (alfa << 24) | (rr << 16) | (gg << 8) | bb;
            }
        }

        private static int Inkt(int waargenomen, double a, double papier)
        {
            double v = (waargenomen - (1 - a) * papier) / a;
            return v < 0 ? 0 : (v > 255 ? 255 : (int)v);
        }

        /// <summary>
        /// De helderheid van het papier op elke plek: per vak het 90e percentiel, tussen de
        /// vakmiddens lineair verlopen.
        /// </summary>
        private static double[] Papier(double[] lum, int w, int h)
        {
            int vak = Math.Max(16, Math.Min(w, h) / 8);
            int nx = Math.Max(1, (w + vak - 1) / vak), ny = Math.Max(1, (h + vak - 1) / vak);
            double[,] waarde = new double[nx, ny];
            int[] hist = new int[256];
            for (int vy = 0; vy < ny; vy++)
                for (int vx = 0; vx < nx; vx++)
                {
                    Array.Clear(hist, 0, 256);
                    int n = 0;
                    for (int y = vy * vak; y < Math.Min(h, (vy + 1) * vak); y++)
                        for (int x = vx * vak; x < Math.Min(w, (vx + 1) * vak); x++)
                        {
                            hist[Math.Min(255, (int)lum[y * w + x])]++;
                            n++;
                        }
                    int doel = (int)(n * 0.9), som = 0, v = 0;
                    for (; v < 255; v++) { som += hist[v]; if (som > doel) break; }
                    waarde[vx, vy] = v;
                }

            double[] uit = new double[w * h];
            for (int y = 0; y < h; y++)
            {
                double fy = (y + 0.5) / vak - 0.5;
                int y0 = Math.Max(0, Math.Min(ny - 1, (int)Math.Floor(fy)));
                int y1 = Math.Min(ny - 1, y0 + 1);
                double ty = Math.Max(0, Math.Min(1, fy - y0));
                for (int x = 0; x < w; x++)
                {
                    double fx = (x + 0.5) / vak - 0.5;
                    int x0 = Math.Max(0, Math.Min(nx - 1, (int)Math.Floor(fx)));
                    int x1 = Math.Min(nx - 1, x0 + 1);
                    double tx = Math.Max(0, Math.Min(1, fx - x0));
                    double boven = waarde[x0, y0] * (1 - tx) + waarde[x1, y0] * tx;
                    double onder = waarde[x0, y1] * (1 - tx) + waarde[x1, y1] * tx;
                    uit[y * w + x] = boven * (1 - ty) + onder * ty;
                }
            }
            return uit;
        }

        /// <summary>Elke inktpixel neemt de sterkste buur over binnen de straal: de lijnen worden dikker.</summary>
        private static void MaakDikker(int[] px, int w, int h, int straal)
        {
            int[] bron = (int[])px.Clone();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int beste = bron[y * w + x];
                    for (int dy = -straal; dy <= straal; dy++)
                    {
                        int yy = y + dy;
                        if (yy < 0 || yy >= h) continue;
                        for (int dx = -straal; dx <= straal; dx++)
                        {
                            int xx = x + dx;
                            if (xx < 0 || xx >= w || dx * dx + dy * dy > straal * straal) continue;
                            int p = bron[yy * w + xx];
                            if (((uint)p >> 24) > ((uint)beste >> 24)) beste = p;
                        }
                    }
                    px[y * w + x] = beste;
                }
        }
    }
}
