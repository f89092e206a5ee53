using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ObneVio;
using SyreVik;
using TalbeNia;

namespace BeldeTix
{
    /// <summary>Dialoog voor de grootte van een tag-handtekening. Het stempel staat op een
    /// voorbeeldpagina, zodat het formaat met de sleepbeheersing te zien en te bepalen is.
    /// De grootte is een onderdeel van de <em>code</em>
    /// (<c>{EXTSIG[tagnaam]-[procent]%}</c>), dus per plek in het document mag een
    /// andere; hier kies je de grootte die in de code komt.</summary>
    public sealed class TagMaatDialog : Form
    {
        // Paginaformaat van de voorbeeldpagina (A4).
        private const double PW = 595.276; // pt
        /// <summary>
        /// A4 in points (1 pt = 1/72 inch): 210 mm / 25.4 × 72 = 595.276 and 297 mm gives 841.89.
        /// All normalized bounds below are fractions of these sizes.
        /// </summary>
        private const double PH = 841.89;  // pt

        private static string T(string key, string fallback)
        { return Lang.T(key, fallback); }

        /// <summary>Toont de dialoog voor het bestand <paramref name="bestand"/>; geeft de
        /// gekozen grootte, of <c>null</c> bij afbreken.</summary>
        public static int? Kies(IWin32Window owner, string bestand, int startMaat)
        {
            // Returns null without showing anything, the same result as cancelling, so callers
            // keep their current size.
            if (string.IsNullOrEmpty(bestand) || !File.Exists(bestand)) return null;   // geen handtekening gekozen - niets te tonen
            using (var f = new TagMaatDialog(bestand, startMaat))
                return f.ShowDialog(owner) == DialogResult.OK ? (int?)f.Maat : null;
        }

        /// <summary>De gekozen grootte (%).</summary>
        public int Maat { get; private set; }

        private readonly ImageOverlayObject _obj;
        private readonly OverlayCanvas _canvas = new OverlayCanvas();
        private readonly NumericUpDown _num = new NumericUpDown();
        private readonly Label _uitleg = new Label();
        /// <summary>
        /// These start at 1 and are clamped to at least 1 because VanCanvas divides by _imgPxW. If
        /// the image size cannot be read, the preview still opens.
        /// </summary>
        private readonly int _imgPxW = 1, _imgPxH = 1;
        /// <summary>
        /// Set while VanCanvas writes _num.Value. Without it, ValueChanged would call
        /// ZetObjectOpMaat and snap the dragged stamp back to its centred position.
        /// </summary>
        private bool _bezig;

        private TagMaatDialog(string bestand, int startMaat)
        {
            Text = T("sig_maat_title", "Formaat van de handtekening");
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            StartPosition  = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            // Passend bij de overige EvriZa-toepassingen.
            ClientSize = new Size(560, 668);
            Font = Lang.UiFont(8.25f);

            // Must lie within 1..400, or assigning _num.Value below throws. Out-of-range input
            // falls back to 25%.
            if (startMaat < 1 || startMaat > 400) startMaat = 25;
            Maat = startMaat;
            try
            {
                var sz = ObneVio.Afbeelding.Maat(bestand);
                _imgPxW = Math.Max(1, sz.Width);
                _imgPxH = Math.Max(1, sz.Height);
            }
            catch { }

            // Het stempel in de voorbeeldpagina, met dezelfde sleepbeheersing.
            int ph = 470;
            // Page height fixed at 470 px, width kept in A4 proportion: 470 × 595.276 / 841.89 ≈
            // 332 px.
            int pw = (int)Math.Round(ph * PW / PH);
            var holder = new Panel();                        // kader om de pagina
            // The holder is 2 px larger than the page to fit its single border. It is centred
            // horizontally: (560 − 332) / 2 − 1 = 113.
            holder.SetBounds((ClientSize.Width - pw) / 2 - 1, 15, pw + 2, ph + 2);
            holder.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(holder);
            _canvas.SetBounds(0, 0, pw, ph);
            _canvas.BackColor = Color.White;                // een pagina, geen kader
            _canvas.LockAspect = true;                       // een stempel niet vervormen
            holder.Controls.Add(_canvas);

            _obj = new ImageOverlayObject(bestand);
            // Bounds are set before the canvas receives the object, so it is shown at its size
            // from the start.
            ZetObjectOpMaat(startMaat);
            var objs = new List<PdfOverlayObject> { _obj };
            _canvas.SetObjects(objs);
            _canvas.Select(_obj);
            // Handled both during and after a drag, so the number and readout follow the mouse
            // live.
            _canvas.ObjectManipulating += o => VanCanvas();
            _canvas.ObjectManipulated  += o => VanCanvas();

            var lbl = new Label
            {
                Text = T("sig_maat_num", "grootte (%)"),      // alleen het getal; het % staat bij het veld zelf
            };
            lbl.SetBounds(16, 500, 120, 18);
            Controls.Add(lbl);
            // Maximum must be set before Value, because the default maximum of 100 would reject a
            // start size above 100.
            _num.Minimum = 1; _num.Maximum = 400; _num.Value = startMaat;
            _num.SetBounds(140, 497, 70, 21);
            _num.ValueChanged += delegate
            {
                if (_bezig) return;
                ZetObjectOpMaat((int)_num.Value);
                _canvas.Invalidate();
                WerkUitlegBij((int)_num.Value);
            };
            Controls.Add(_num);

            _uitleg.SetBounds(16, 528, 528, 56);
            _uitleg.ForeColor = SystemColors.GrayText;
            Controls.Add(_uitleg);

            var ok = new Button();
            ok.Text = ObneVio.Suitestijl.Tekst("KNOP_OPSLAAN", "Opslaan");
            ok.SetBounds(366, 624, 85, 28);
            ok.DialogResult = DialogResult.OK;
            var cancel = new Button();
            cancel.Text = T("sig_cancel", "Annuleren");
            cancel.SetBounds(459, 624, 85, 28);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { ok, cancel });          // vast gepositioneerd
            AcceptButton = ok; CancelButton = cancel;

            WerkUitlegBij(startMaat);
        }

        /// <summary>Zet het stempel op de gegeven grootte (%); het object komt gecentreerd en
        /// op de onderste helft te staan.</summary>
        private void ZetObjectOpMaat(int procent)
        {
            Maat = procent;
            double w = Stempelen.Breedte(_imgPxW, procent);
            // Height is scaled like width, from the pixel height. The stamp sits at a fixed 62%
            // down the page.
            double h = Stempelen.Breedte(_imgPxH, procent);
            double x = (PW - w) / 2;
            _obj.NormalizedBounds = new RectangleF((float)(x / PW), 0.62f, (float)(w / PW), (float)(h / PH));
        }

        private void VanCanvas()
        {
            RectangleF b = _obj.NormalizedBounds;
            // Treats 100% as one point per image pixel, the same rule as WerkUitlegBij. Example:
            // 400 px wide, 0.168 of the page = 100 pt → 25%.
            int m = (int)Math.Round(b.Width * PW / _imgPxW * 100.0);
            // Clamped to the NumericUpDown range so the assignment below cannot throw.
            if (m < 1) m = 1; if (m > 400) m = 400;
            Maat = m;
            _bezig = true;
            try { _num.Value = m; } finally { _bezig = false; }
            WerkUitlegBij(m);
        }

        private void WerkUitlegBij(int procent)
        {
            // Example: 400 px at 25% = 100 pt → 100 / 72 × 25.4 ≈ 35 mm, and 100 / 595.276 ≈ 17%
            // of the page width.
            double breedte = _imgPxW * procent / 100.0;   // punten op deze pagina
            _uitleg.Text = string.Format(Lang.T("SIG_RULE_READOUT1", "Grootte {0}%: {1} mm breed, {2}% van de paginabreedte."),
                procent, (int)Math.Round(breedte / 72 * 25.4), (int)Math.Round(breedte / PW * 100))
                + Environment.NewLine
                + Lang.T("sig_maat_uitleg", "Sleep aan een hoekje om de grootte te bepalen.");
        }
    }
}
