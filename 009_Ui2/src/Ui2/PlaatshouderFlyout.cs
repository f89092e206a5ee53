namespace PDFixer.Ui2
{
    /// <summary>
    /// Placeholder flyout. Shows the feature title, an icon, and a short
    /// description.
    /// </summary>
    internal class PlaatshouderFlyout : Flyout
    {
        public PlaatshouderFlyout(string titel, string icoon, string uitleg) : base(titel, icoon)
        {
            // AutoSize is off so the description wraps inside the fixed 186 by 70 box, and any
            // overflow is cut off.
            var lbl = new System.Windows.Forms.Label
            {
                Text = uitleg,
                Font = Theme.Normaal,
                ForeColor = Theme.TekstZacht,
                AutoSize = false,
                Location = new System.Drawing.Point(0, 4),
                Size = new System.Drawing.Size(186, 70)
            };
            Inhoud.Controls.Add(lbl);
        }
    }
}
