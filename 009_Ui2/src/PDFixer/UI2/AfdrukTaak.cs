using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace PDFixer.Ui2
{
    // Print een PDF door elke pagina als beeld te renderen en passend op het papier te tekenen.
    internal class AfdrukTaak : IDisposable
    {
        private readonly DocumentController _doc;
        private readonly string _pad;
        private int _aantal;
        private int _huidig;
        private Image _beeld;
        private int _beeldPagina;

        public PrintDocument Document { get; private set; }

        // Het aantal pagina's van het document.
        public int Paginas => _aantal;

        public AfdrukTaak(DocumentController doc, string pad, string naam)
        {
            _doc = doc;
            _pad = pad;
            // Eerst even pagina 1 renderen om te weten hoeveel het er zijn.
            Image datTelt = _doc.RenderBestandsPagina(_pad, 1, 96, out _aantal);
            // Only the page count is needed here; the image is released at once.
            if (datTelt != null) datTelt.Dispose();

            Document = new PrintDocument();
            Document.DocumentName = string.IsNullOrEmpty(naam) ? "PDFixer" : naam;
            Document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            Document.OriginAtMargins = false;

            // Reset on every run, so printing the same document a second time starts at the first
            // page again.
            Document.BeginPrint += (s, e) => { _huidig = EerstePagina(e); };
            Document.QueryPageSettings += ZetStandVanPagina;
            Document.PrintPage += TekenPagina;
            Document.EndPrint += (s, e) => LaatBeeldLos();
        }

        // Bij een div-bereik (pagina's 3-5) is dat pagina 3; anders pagina 1.
        private int EerstePagina(PrintEventArgs e)
        {
            PrinterSettings ps = Document.PrinterSettings;
            if (ps.PrintRange == PrintRange.SomePages && ps.FromPage >= 1) return ps.FromPage;
            return 1;
        }

        // Bij een div-bereik stopt het printen bij ToPage (3-5 blijft 3-5).
        private int LaatstePagina()
        {
            PrinterSettings ps = Document.PrinterSettings;
            if (ps.PrintRange == PrintRange.SomePages && ps.ToPage >= 1)
                return Math.Min(ps.ToPage, _aantal);
            return _aantal;
        }

        // Stand volgt het document, niet de printerstandaard: anders schuift een
        // liggend document links of rechts van het papier.
        private void ZetStandVanPagina(object zender, QueryPageSettingsEventArgs e)
        {
            try
            {
                int laatste = LaatstePagina();
                // While the count is still 0 the page is rendered anyway, so HaalBeeld can pick up
                // the real count.
                if (_huidig < 1 || (laatste > 0 && _huidig > laatste)) return;
                // Same DPI source as TekenPagina, so PrintPage normally reuses this cached image
                // instead of rendering twice.
                Image beeld = HaalBeeld(_huidig, DpiVan(e.PageSettings));
                if (beeld != null && beeld.Width > 0 && beeld.Height > 0)
                    e.PageSettings.Landscape = beeld.Width > beeld.Height;
            }
            catch
            {
                // Naar beste kunnen; de standaard blijft staan als dit mislukt.
            }
        }

        private void TekenPagina(object zender, PrintPageEventArgs e)
        {
            int laatste = LaatstePagina();
            if (_huidig < 1 || _huidig > laatste)
            {
                e.HasMorePages = false;
                return;
            }
            Image beeld = HaalBeeld(_huidig, Dpi(e));
            if (beeld != null)
            {
                // PrintableArea, niet bounds: zo past de pagina precies binnen wat de
                // printer kan, zonder dat het papier de pagina afbijt.
                RectangleF gebied = e.PageSettings.PrintableArea;
                // PrintableArea stays in portrait terms when Landscape is set, so X/Y and
                // width/height are swapped to match the rotated page.
                if (e.PageSettings.Landscape)
                    gebied = new RectangleF(gebied.Y, gebied.X, gebied.Height, gebied.Width);
                Rectangle blok = new Rectangle(0, 0, (int)gebied.Width, (int)gebied.Height);
                // Fallback for a printer that reports an almost empty printable area.
                if (blok.Width < 2 || blok.Height < 2) blok = e.PageBounds;

                // Units are hundredths of an inch. Example: a 1700x2200 image in an 800x1050 area
                // gives min(0.4706, 0.4773) = 0.4706. That yields 800x1035, placed 7 units down to
                // centre it.
                double schaal = Math.Min(
                    (double)blok.Width / beeld.Width, (double)blok.Height / beeld.Height);
                int tb = Math.Max(1, (int)(beeld.Width * schaal));
                int th = Math.Max(1, (int)(beeld.Height * schaal));
                // Gecentreerd i.p.v. linksboven, dus ook zonder exacte standkeuze.
                Rectangle doel = new Rectangle(
                    blok.X + (blok.Width - tb) / 2,
                    blok.Y + (blok.Height - th) / 2, tb, th);

                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.DrawImage(beeld, doel);
            }
            // Advances even when no image came back, so a failed page prints blank instead of
            // being asked for again endlessly.
            _huidig++;
            e.HasMorePages = _huidig <= laatste;
        }

        private static int Dpi(PrintPageEventArgs e)
        {
            return DpiVan(e.PageSettings);
        }

        // Resolutie van de geselecteerde printer (niet het scherm), begrensd.
        private static int DpiVan(PageSettings ps)
        {
            try
            {
                // Example: 600 gives 300 and 150 stays 150. Below 72, or when reading the
                // resolution throws, the result is 200.
                int r = ps.PrinterResolution.X;
                if (r >= 72 && r <= 300) return r;
                if (r > 300) return 300;
            }
            catch
            {
            }
            return 200;
        }

        // Het laatst gerenderde beeld wordt gehouden zolang de pagina niet verandert
        // (QueryPageSettings en PrintPage vragen allebei om hetzelfde beeld).
        private Image HaalBeeld(int pagina, int dpi)
        {
            // The cache is keyed on the page only; a different dpi for the same page returns the
            // existing image.
            if (_beeld != null && _beeldPagina == pagina) return _beeld;
            LaatBeeldLos();
            int aantal;
            _beeld = _doc.RenderBestandsPagina(_pad, pagina, dpi, out aantal);
            // A count of zero or less keeps the earlier value.
            if (aantal > 0) _aantal = aantal;
            _beeldPagina = pagina;
            return _beeld;
        }

        private void LaatBeeldLos()
        {
            if (_beeld != null)
            {
                _beeld.Dispose();
                _beeld = null;
            }
            _beeldPagina = 0;
        }

        public void Dispose()
        {
            LaatBeeldLos();
            // Set to null so a second Dispose does nothing.
            if (Document != null) { Document.Dispose(); Document = null; }
        }
    }
}
