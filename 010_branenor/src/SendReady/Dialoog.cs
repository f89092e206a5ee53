/*
 * Base window for the SendReady dialogs. A subclass passes the title and client size to the
 * constructor, stacks text lines and controls from top to bottom with Regel and Voeg in a
 * scrolling panel, and adds buttons with Knop to a strip along the bottom that fills from right to
 * left. Each button either closes the dialog with its result through Sluit or runs its own action,
 * which must call Sluit itself to close. Tekst fetches translated screen text through
 * VwoForm.TekstVoor, with a fallback.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalviTra
{
    /// <summary>Het eenvoudige venster van SendReady: regels onder elkaar, knoppen rechtsonder.</summary>
    internal class Dialoog : Form
    {
        /// <summary>
        /// Holds the lines and controls added through Regel and Voeg, one below the other without
        /// wrapping into columns; it scrolls when they run taller than the window.
        /// </summary>
        private readonly FlowLayoutPanel regels = new FlowLayoutPanel
        { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        /// <summary>
        /// The button strip: the first button added ends up rightmost, and each later one lands to
        /// the left of it.
        /// </summary>
        private readonly FlowLayoutPanel knoppen = new FlowLayoutPanel
        { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(8) };

        protected Dialoog(string titel, int breedte, int hoogte)
        {
            Text = titel;
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(breedte, hoogte);
            // The Fill panel is added before the Bottom panel, so docking gives the button strip
            // the bottom edge first and the lines the remaining space.
            Controls.Add(regels);
            Controls.Add(knoppen);
        }

        /// <summary>Een regel tekst over de breedte van het venster.</summary>
        protected Label Regel(string tekst)
        {
            // A MaximumSize height of 0 sets no height limit, so the text wraps at 36 pixels less
            // than the client width and grows downward (a 640-wide dialog wraps at 604).
            return Voeg(new Label { AutoSize = true, UseMnemonic = false, MaximumSize = new Size(ClientSize.Width - 36, 0), Text = tekst });
        }

        protected T Voeg<T>(T c) where T : Control
        {
            // Only widens, and only controls other than labels and buttons: a narrow TextBox in a
            // 480-wide dialog becomes 444 wide, while a wider control keeps its width.
            if (c.Width < ClientSize.Width - 36 && !(c is Label) && !(c is Button)) c.Width = ClientSize.Width - 36;
            regels.Controls.Add(c);
            return c;
        }

        /// <summary>Een knop rechtsonder; zonder actie sluit hij het venster met de uitkomst.</summary>
        protected Button Knop(string tekst, DialogResult uitkomst, Action actie = null)
        {
            Button b = new Button { Text = tekst, AutoSize = true, MinimumSize = new Size(96, 28) };
            // With an action the click only runs that action, so the action decides whether and
            // how to close; without one the button closes with its own result.
            b.Click += (s, e) => { if (actie != null) actie(); else Sluit(uitkomst); };
            knoppen.Controls.Add(b);
            // Escape clicks the Cancel button; if several buttons use Cancel, the last one added
            // holds this role.
            if (uitkomst == DialogResult.Cancel) CancelButton = b;
            return b;
        }

        protected void Sluit(DialogResult uitkomst)
        {
            DialogResult = uitkomst;
            Close();
        }

        protected static string Tekst(string sleutel, string terugval) { return VwoForm.TekstVoor(sleutel, terugval); }
    }
}
