using System;

namespace ObneVio
{
    /// <summary>
    /// Het vakje dat de handtekening op de PDF-pagina krijgt, in de maten van de pagina.
    /// </summary>
    public static class Setplaatsing
    {
        public struct Rechthoek { public double X, Y, Breedte, Hoogte; }

        /// <param name="links">afstand van links, in procenten van de paginabreedte</param>
        /// <param name="boven">afstand van boven, in procenten van de paginahoogte</param>
        /// <param name="schaal">breedte van het vakje in procenten van de paginabreedte</param>
        /// <param name="pw">paginabreedte</param>
        /// <param name="ph">paginahoogte</param>
        /// <param name="hoogteDoorBreedte">de afbeeldingverhouding, zodat het plaatje in het vakje past.</param>
        public static Rechthoek Bereken(double links, double boven, double schaal,
            double pw, double ph, double hoogteDoorBreedte)
        {
            var r = new Rechthoek();
            // A non-positive page size gives an all-zero rectangle.
            if (pw <= 0 || ph <= 0) return r;
            // Scale defaults to 25 % and is capped at 100 %.
            if (schaal <= 0) schaal = 25;
            if (schaal > 100) schaal = 100;
            if (hoogteDoorBreedte <= 0) hoogteDoorBreedte = 1;

            r.Breedte = pw * schaal / 100;
            r.Hoogte = r.Breedte * hoogteDoorBreedte;
            // Too tall: the height becomes the page height and the width keeps the ratio. pw 600,
            // ph 800, scale 100, ratio 2 gives height 1200, then 800 × 400 wide.
            if (r.Hoogte > ph) { r.Hoogte = ph; r.Breedte = ph / hoogteDoorBreedte; }

            r.X = pw * Math.Max(0, links) / 100;
            r.Y = ph * Math.Max(0, boven) / 100;
            // Pushed back so the box stays on the page; negative offsets end at 0.
            if (r.X + r.Breedte > pw) r.X = pw - r.Breedte;
            if (r.Y + r.Hoogte > ph) r.Y = ph - r.Hoogte;
            if (r.X < 0) r.X = 0;
            if (r.Y < 0) r.Y = 0;
            return r;
        }

        /// <summary>
        /// De hoogte als verhouding van de breedte van een afbeelding; is de maat niet te lezen, dan 1.
        /// </summary>
        public static double Verhouding(string pad)
        {
            var m = Afbeelding.Maat(pad);
            // Height over width: a 200 × 100 image gives 0.5.
            return m.Width > 0 && m.Height > 0 ? (double)m.Height / m.Width : 1;
        }
    }
}
