using System;
using System.Collections.Generic;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>
    /// Hulptypes van de dekkingsanalyse (AnalyzePageCoverage / ScanDekking).
    /// </summary>
    public partial class PDFLibrary
    {
        /// <summary>Wat de scan van één pagina bijhoudt.</summary>
        private sealed class DekCtx
        {
            public PdfDocument Doc;
            public DekRect Pagina;
            public bool Verwijder;                  // wit dekkende vakken weghalen
            public readonly Dictionary<int, bool> Bezig = new Dictionary<int, bool>();   // Form-objecten in de recursie
            public readonly Dictionary<int, bool> Gedaan = new Dictionary<int, bool>();  // al gescande Form-objecten
            public bool Getekend;                   // er is al iets zichtbaars getekend
            public PageCoverage Gevonden;
            public int Weggehaald;
        }

        /// <summary>Rechthoek in paginacoördinaten; leeg als X1 &lt;= X0 of Y1 &lt;= Y0.</summary>
        private struct DekRect
        {
            public double X0, Y0, X1, Y1;

            public static DekRect Van(double x0, double y0, double x1, double y1)
            {
                return new DekRect { X0 = Math.Min(x0, x1), Y0 = Math.Min(y0, y1), X1 = Math.Max(x0, x1), Y1 = Math.Max(y0, y1) };
            }

            public double Oppervlak { get { return Math.Max(0, X1 - X0) * Math.Max(0, Y1 - Y0); } }

            public DekRect Snijd(DekRect r)
            {
                return new DekRect { X0 = Math.Max(X0, r.X0), Y0 = Math.Max(Y0, r.Y0), X1 = Math.Min(X1, r.X1), Y1 = Math.Min(Y1, r.Y1) };
            }
        }

        /// <summary>Grafische toestand (waarde, voor q/Q): CTM, klemvak, wit voor lijn en vulling, vul-alfa.</summary>
        private struct DekState
        {
            private double _a, _b, _c, _d, _e, _f;
            public DekRect Klem;
            public bool LijnWit, VulWit;
            public double VulAlfa;

            public static DekState Basis(DekRect pagina)
            {
                return new DekState { _a = 1, _d = 1, Klem = pagina, VulAlfa = 1 };
            }

            public double Px(double x, double y) { return _a * x + _c * y + _e; }
            public double Py(double x, double y) { return _b * x + _d * y + _f; }

            /// <summary>De toestand na "a b c d e f cm": de matrix vóór de huidige CTM.</summary>
            public DekState Maal(double a, double b, double c, double d, double e, double f)
            {
                DekState n = this;
                n._a = a * _a + b * _c; n._b = a * _b + b * _d;
                n._c = c * _a + d * _c; n._d = c * _b + d * _d;
                n._e = e * _a + f * _c + _e; n._f = e * _b + f * _d + _f;
                return n;
            }
        }
    }
}
