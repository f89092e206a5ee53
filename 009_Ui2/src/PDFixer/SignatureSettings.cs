using System.Drawing;

namespace PDFixer
{
    /// <summary>
    /// De keuzes in de handtekeningeditor: de drempel die papier van inkt scheidt (Luminosity),
    /// de inktkleur als er een gekozen is, en de lijndikte (0 normaal, 1 dikker, 2 extra dik).
    /// </summary>
    internal sealed class SignatureSettings
    {
        /// <summary>Een nieuwe set met de beginwaarden; elke editor krijgt zijn eigen.</summary>
        public static SignatureSettings Default
        {
            get { return new SignatureSettings(); }
        }

        public Color Color = Color.FromArgb(22, 42, 90);
        public bool IsColorSelected;
        public int Thickness;
        public readonly Effect Luminosity = new Effect(0, 100, 60);

        /// <summary>Een schuifregelaar-effect: aan/uit en een waarde tussen Min en Max.</summary>
        internal sealed class Effect
        {
            public bool Selected;
            public int Value;
            public readonly int Min;
            public readonly int Max;

            public Effect(int min, int max, int waarde)
            {
                Min = min;
                Max = max;
                Value = waarde;
            }
        }
    }
}
