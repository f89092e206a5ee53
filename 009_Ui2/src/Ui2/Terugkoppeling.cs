/*
 * Shows a card in the bottom-right corner of a form. Toon first disposes any earlier card that
 * carries the same control name. It then builds a white panel with a coloured stripe, a close
 * glyph, a bold title, the body text and an optional link, and sizes the panel to its content. A
 * timer, if requested, disposes the card later. Because the card's Disposed event also disposes
 * the timer, closing the card by any path stops the pending tick.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ObneVio;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Een korte melding rechtsonder in het venster (opgeslagen, let op, ...), met eventueel één knop;
    /// hij verdwijnt vanzelf na de gegeven seconden of met het kruisje. Een nieuwe melding vervangt de vorige.
    /// </summary>
    internal static class Terugkoppeling
    {
        /// <summary>
        /// Gelukt draws a green stripe, LetOp a fixed orange one, and Info the accent colour.
        /// </summary>
        public enum Soort { Gelukt, Info, LetOp }

        /// <summary>
        /// The previous card is found by this name, which is how a new message replaces the last
        /// one.
        /// </summary>
        private const string Naam = "ui2_terugkoppeling";

        public static void Toon(Form eigenaar, Soort soort, string titel, string tekst,
            string knop = null, Action actie = null, int seconden = 6)
        {
            // A null or already disposed owner shows nothing, without an error.
            if (eigenaar == null || eigenaar.IsDisposed) return;
            // Only direct children of the owner are searched, so a card placed inside a child
            // container would not be replaced.
            foreach (Control oud in eigenaar.Controls.Find(Naam, false)) oud.Dispose();

            Color kleur = soort == Soort.Gelukt ? Suitestijl.Groen : soort == Soort.LetOp ? Color.FromArgb(214, 140, 0) : Suitestijl.Accent;
            var kaart = new Panel { Name = Naam, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Width = 340 };
            var streep = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = kleur };
            // The close glyph sits 22 px from the right edge of the 340 px card, at x = 318.
            var sluit = new Label { Text = "×", AutoSize = true, ForeColor = Suitestijl.Grijs, Cursor = Cursors.Hand, Location = new Point(kaart.Width - 22, 4) };
            var kop = new Label { Text = titel ?? "", AutoSize = true, MaximumSize = new Size(290, 0), ForeColor = Suitestijl.Inkt,
                Font = new Font(eigenaar.Font.FontFamily, 10f, FontStyle.Bold), Location = new Point(16, 10) };
            // CRLF is turned into LF first, then every LF into Environment.NewLine, so both CRLF
            // and bare LF break lines once each.
            var regels = new Label { Text = (tekst ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine), AutoSize = true,
                MaximumSize = new Size(300, 0), ForeColor = Suitestijl.Inkt, Location = new Point(16, kop.Bottom + 4) };
            kaart.Controls.Add(streep);
            kaart.Controls.Add(sluit);
            kaart.Controls.Add(kop);
            kaart.Controls.Add(regels);
            // The card height follows the lowest control plus 12 px of bottom margin.
            int onder = regels.Bottom + 12;
            // The link appears only when both a caption and an action are given; if either is
            // missing, no link is shown.
            if (!string.IsNullOrEmpty(knop) && actie != null)
            {
                var link = new LinkLabel { Text = knop, AutoSize = true, LinkColor = Suitestijl.Accent, Location = new Point(16, regels.Bottom + 8) };
                // The card is disposed before the action runs, so an action that shows a new card
                // does not find this one.
                link.LinkClicked += (s, e) => { kaart.Dispose(); actie(); };
                kaart.Controls.Add(link);
                onder = link.Bottom + 12;
            }
            kaart.Height = onder;
            // Bottom-right anchoring keeps the card in its corner when the owner is resized.
            kaart.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // The position is clamped at 0. Example: a client area 300 px wide gives 300 − 340 −
            // 16 < 0, so the card sits at x = 0.
            kaart.Location = new Point(Math.Max(0, eigenaar.ClientSize.Width - kaart.Width - 16), Math.Max(0, eigenaar.ClientSize.Height - kaart.Height - 16));
            sluit.Click += (s, e) => kaart.Dispose();
            eigenaar.Controls.Add(kaart);
            kaart.BringToFront();

            // Zero or negative seconds start no timer, and the card stays until it is closed or
            // replaced.
            if (seconden > 0)
            {
                var klok = new Timer { Interval = seconden * 1000 };
                klok.Tick += (s, e) => { klok.Dispose(); if (!kaart.IsDisposed) kaart.Dispose(); };
                // Disposing the card through the glyph, the link or a replacing card also releases
                // the timer, so it never fires on a dead card.
                kaart.Disposed += (s, e) => klok.Dispose();
                klok.Start();
            }
        }
    }
}
