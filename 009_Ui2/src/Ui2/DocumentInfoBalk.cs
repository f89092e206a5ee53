/*
 * Shows a bar docked at the top that appears only when ToonVoor receives signature info with at
 * least one signature. It turns the nullable Intact flag into one of three states, builds a
 * translated status sentence, colours itself to match and becomes visible. The state is kept in
 * _stand: OnPaint reads it for the shield's tint and glyph, and ToonDetails reads it for the
 * message box icon. _info is kept so the Details link can list the certificate fields, and the
 * close button calls Verberg, which clears it. OnLayout puts the close button at the right edge
 * and the link to its left, and the text fills the space between the painted icon and the link.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using TalbeNia.Signing;

namespace PDFixer.Ui2
{
    /// <summary>
    /// De balk onder de bovenbalk die zegt dat het open document digitaal ondertekend is,
    /// door wie, en of de handtekening nog klopt. Zonder handtekening staat hij uit.
    /// </summary>
    internal class DocumentInfoBalk : UserControl
    {
        /// <summary>
        /// Onbekend covers the case where Intact is neither true nor false.
        /// </summary>
        private enum Stand { Geldig, Gewijzigd, Onbekend }

        private readonly Label _tekst = new Label { AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly LinkLabel _details = new LinkLabel { AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline };
        private readonly FlatKnop _sluit = new FlatKnop { Icoon = "✕", Naadloos = true };
        private readonly ToolTip _tip = new ToolTip { InitialDelay = 450, ReshowDelay = 120 };
        /// <summary>
        /// Set only by ToonVoor and cleared by Verberg; ToonDetails does nothing while it is null.
        /// </summary>
        private OndertekeningInfo _info;
        /// <summary>
        /// Verberg does not reset this, so it keeps the state from the last ToonVoor call.
        /// </summary>
        private Stand _stand;

        public DocumentInfoBalk()
        {
            Dock = DockStyle.Top;
            Height = 30;
            // Stays hidden until ToonVoor finds at least one signature.
            Visible = false;
            DoubleBuffered = true;
            // OnPaint centres the shield on Height and draws the border at Height - 1, so both
            // must be redrawn after a resize.
            SetStyle(ControlStyles.ResizeRedraw, true);

            _tekst.Font = Theme.Normaal;
            _tekst.ForeColor = Theme.Tekst;
            _tekst.BackColor = Color.Transparent;
            _details.Font = Theme.Normaal;
            _details.BackColor = Color.Transparent;
            _details.LinkColor = Theme.Accent;
            _details.ActiveLinkColor = Theme.Accent;
            _details.LinkClicked += (s, e) => ToonDetails();
            _sluit.Click += (s, e) => Verberg();
            Controls.AddRange(new Control[] { _tekst, _details, _sluit });
        }

        /// <summary>Toont de ondertekening van het document; zonder handtekening gaat de balk dicht.</summary>
        public void ToonVoor(OndertekeningInfo info)
        {
            // Null info or a count of zero or less clears the state and hides the bar instead of
            // showing an empty one.
            if (info == null || info.Aantal <= 0) { Verberg(); return; }
            _info = info;
            // Intact is compared as a nullable bool: true gives Geldig, false gives Gewijzigd, and
            // null gives Onbekend.
            _stand = info.Intact == true ? Stand.Geldig : info.Intact == false ? Stand.Gewijzigd : Stand.Onbekend;

            string wie = string.IsNullOrEmpty(info.Ondertekenaar) ? TekstFlyout.Vertaal("ui2_sig_unknown_signer", "een onbekende ondertekenaar") : info.Ondertekenaar;
            // Formats with the "g" pattern (short date and time) in the current culture. An empty
            // result selects the valid-state sentence that has no date.
            string wanneer = info.Getekend.HasValue ? info.Getekend.Value.ToString("g") : "";
            string tekst;
            switch (_stand)
            {
                case Stand.Geldig:
                    tekst = string.IsNullOrEmpty(wanneer)
                        ? string.Format(TekstFlyout.Vertaal("ui2_sig_valid", "Digitaal ondertekend door {0}. Sinds het ondertekenen is het document niet gewijzigd."), wie)
                        : string.Format(TekstFlyout.Vertaal("ui2_sig_valid_on", "Digitaal ondertekend door {0} op {1}. Sinds het ondertekenen is het document niet gewijzigd."), wie, wanneer);
                    break;
                case Stand.Gewijzigd:
                    tekst = string.Format(TekstFlyout.Vertaal("ui2_sig_broken", "De handtekening van {0} klopt niet meer: het document is na het ondertekenen gewijzigd."), wie);
                    break;
                default:
                    tekst = string.Format(TekstFlyout.Vertaal("ui2_sig_unchecked", "Digitaal ondertekend door {0}. De handtekening kon niet worden nagegaan."), wie);
                    break;
            }
            // The count is appended only for several signatures; for example, Aantal 3 adds "  (3
            // handtekeningen)".
            if (info.Aantal > 1)
                tekst += "  " + string.Format(TekstFlyout.Vertaal("ui2_sig_count", "({0} handtekeningen)"), info.Aantal);

            _tekst.Text = tekst;
            // The label uses AutoEllipsis and can cut the text short, so the tooltip carries the
            // full sentence.
            _tip.SetToolTip(_tekst, tekst);
            _details.Text = TekstFlyout.Vertaal("ui2_sig_details", "Details");
            _tip.SetToolTip(_sluit, TekstFlyout.Vertaal("ui2_tip_close", "Sluiten"));
            _tekst.ForeColor = _stand == Stand.Gewijzigd ? Theme.Oranje : Theme.Tekst;
            BackColor = _stand == Stand.Geldig ? Theme.GroenLicht : _stand == Stand.Gewijzigd ? Color.FromArgb(253, 243, 232) : Theme.AccentLicht;
            Visible = true;
            // The link text may have changed width, so OnLayout runs again to reposition the link
            // and the text.
            PerformLayout();
            Invalidate();
        }

        public void Verberg()
        {
            _info = null;
            Visible = false;
        }

        /// <summary>Wat er over de handtekening en het certificaat bekend is.</summary>
        private void ToonDetails()
        {
            // Reads a local copy and returns if the bar has been closed in the meantime.
            OndertekeningInfo i = _info;
            if (i == null) return;
            var sb = new StringBuilder();
            Regel(sb, TekstFlyout.Vertaal("ui2_sig_d_signer", "Ondertekenaar"), i.Ondertekenaar);
            Regel(sb, TekstFlyout.Vertaal("ui2_sig_d_reason", "Reden"), i.Reden);
            if (i.Getekend.HasValue) Regel(sb, TekstFlyout.Vertaal("ui2_sig_d_date", "Ondertekend op"), i.Getekend.Value.ToString("g"));
            Regel(sb, TekstFlyout.Vertaal("ui2_sig_d_subject", "Certificaat"), i.Onderwerp);
            Regel(sb, TekstFlyout.Vertaal("ui2_sig_d_issuer", "Uitgegeven door"), i.Uitgever);
            Regel(sb, TekstFlyout.Vertaal("ui2_sig_d_serial", "Serienummer"), i.Serienummer);
            if (i.GeldigVan.HasValue && i.GeldigTot.HasValue)
                Regel(sb, TekstFlyout.Vertaal("ui2_sig_d_valid", "Geldig"), i.GeldigVan.Value.ToString("d") + " – " + i.GeldigTot.Value.ToString("d"));
            Regel(sb, TekstFlyout.Vertaal("ui2_sig_d_alg", "Algoritme"), i.Algoritme);
            Regel(sb, TekstFlyout.Vertaal("ui2_sig_d_tsa", "Tijdstempel"), i.Tijdstempel ? TekstFlyout.Vertaal("ui2_yes", "ja") : TekstFlyout.Vertaal("ui2_no", "nee"));
            Regel(sb, TekstFlyout.Vertaal("ui2_sig_d_count", "Handtekeningen"), i.Aantal.ToString());
            sb.AppendLine();
            // The details end with the same status sentence that the bar shows.
            sb.Append(_tekst.Text);
            MessageBox.Show(FindForm(), sb.ToString(), TekstFlyout.Vertaal("ui2_sig_d_title", "Digitale handtekening"),
                MessageBoxButtons.OK, _stand == Stand.Gewijzigd ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Null or empty values add no line, so unknown certificate fields are simply left out.
        /// </summary>
        private static void Regel(StringBuilder sb, string wat, string waarde)
        {
            if (!string.IsNullOrEmpty(waarde)) sb.AppendLine(wat + ": " + waarde);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int h = ClientSize.Height;
            // Places a 24 by 24 button 6 pixels from the right edge, centred vertically; at the
            // default height of 30, its top is at 3.
            _sluit.SetBounds(ClientSize.Width - 30, (h - 24) / 2, 24, 24);
            Size d = _details.PreferredSize;
            // Puts the link 10 pixels left of the close button, centred on its own preferred
            // height.
            _details.Location = new Point(_sluit.Left - d.Width - 10, (h - d.Height) / 2);
            int links = 36;
            // The text starts at 36 to clear the shield painted from x 12 to x 28. Math.Max keeps
            // the width at zero or more when the bar is too narrow.
            _tekst.SetBounds(links, 0, Math.Max(0, _details.Left - links - 10), h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Color tint = _stand == Stand.Geldig ? Theme.Groen : _stand == Stand.Gewijzigd ? Theme.Oranje : Theme.Accent;
            // Een schildje met een vinkje (geldig) of een uitroepteken.
            var oud = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The shield is 16 wide and 18 high and centred vertically; at a height of 30, y is 6.
            float x = 12, y = (Height - 18) / 2f;
            var schild = new[]
            {
                new PointF(x + 8, y), new PointF(x + 16, y + 3), new PointF(x + 15, y + 11),
                new PointF(x + 8, y + 18), new PointF(x + 1, y + 11), new PointF(x, y + 3)
            };
            using (var b = new SolidBrush(tint)) g.FillPolygon(b, schild);
            using (var p = new Pen(Color.White, 1.8f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
            {
                // Only the valid state gets the check mark. Both the changed and the unchecked
                // states get the exclamation mark.
                if (_stand == Stand.Geldig)
                    g.DrawLines(p, new[] { new PointF(x + 4.5f, y + 9), new PointF(x + 7.5f, y + 12), new PointF(x + 12, y + 6) });
                else
                {
                    g.DrawLine(p, x + 8, y + 4.5f, x + 8, y + 10);
                    // A round-capped stroke only 0.1 long renders as a dot below the exclamation
                    // stroke.
                    g.DrawLine(p, x + 8, y + 13.5f, x + 8, y + 13.6f);
                }
            }
            // Restores the caller's smoothing mode before the border line is drawn.
            g.SmoothingMode = oud;
            using (var p = new Pen(Theme.Rand))
                g.DrawLine(p, 0, Height - 1, Width, Height - 1);
        }
    }
}
