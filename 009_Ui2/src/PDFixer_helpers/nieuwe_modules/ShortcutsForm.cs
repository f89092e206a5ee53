/*
 * Shows a fixed-size modal dialog listing keyboard shortcuts in groups, with texts from Lang and
 * built-in Dutch fallbacks. The constructor lays out labels top to bottom by advancing one shared
 * y coordinate through two local helpers, then sizes the window from the final y. ShowFor is the
 * only way to create the dialog, and it swallows any error.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PDFixer
{
    /// <summary>
    /// Overzichtje van de sneltoetsen (F1).
    /// </summary>
    public sealed class ShortcutsForm : Form
    {
        /// <summary>
        /// Falls back when Lang returns null or an empty string, so a missing key still shows
        /// readable text.
        /// </summary>
        private static string T(string key, string fallback)
        {
            string s = Lang.Get(key);
            return string.IsNullOrEmpty(s) ? fallback : s;
        }

        private ShortcutsForm(string faqPath)
        {
            Text = T("sc_title", "Sneltoetsen");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Scaling is off so the hard-coded pixel bounds below keep matching the computed
            // ClientSize.
            AutoScaleMode = AutoScaleMode.None;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            ShowInTaskbar = false;

            var kop = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            var gewoon = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular);
            // Running vertical position, captured and advanced by both lambdas, so the order of
            // calls decides the layout.
            int y = 14;

            // Heading row: full width, and advances y by 20 pixels.
            Action<string> groep = titel =>
            {
                var l = new Label { Font = kop, ForeColor = Color.FromArgb(40, 40, 40) };
                l.SetBounds(18, y, 434, 16);
                l.Text = titel;
                Controls.Add(l);
                y += 20;
            };
            // Key in a 160-wide column at x 26, description from x 186 to 452; each row advances y
            // by 19.
            Action<string, string> rij = (toets, wat) =>
            {
                var t = new Label { Font = gewoon, ForeColor = Color.FromArgb(0, 80, 170) };
                t.SetBounds(26, y, 160, 16);
                t.Text = toets;
                Controls.Add(t);
                var w = new Label { Font = gewoon, ForeColor = Color.FromArgb(60, 60, 60) };
                w.SetBounds(186, y, 266, 16);
                w.Text = wat;
                Controls.Add(w);
                y += 19;
            };

            groep(T("sc_grp_file", "Bestand"));
            rij("Ctrl + O", T("sc_open", "Bestand openen"));
            rij("Ctrl + S", T("sc_save", "Opslaan"));
            y += 8;
            groep(T("sc_grp_pages", "Pagina's"));
            rij("PgUp  /  PgDn", T("sc_pageprevnext", "Vorige / volgende pagina"));
            rij("Home  /  End", T("sc_pagefirstlast", "Eerste / laatste pagina"));
            y += 8;
            groep(T("sc_grp_edit", "Bewerken en weergave"));
            rij("Ctrl + Z  /  Ctrl + Y", T("sc_undoredo", "Ongedaan maken / opnieuw"));
            rij("Ctrl + +  /  Ctrl + −", T("sc_zoom", "In- en uitzoomen (ook Ctrl + muiswiel)"));
            rij("Ctrl + 0", T("sc_fit", "Passend: hele pagina in beeld"));
            rij("Shift + muiswiel", T("sc_scroll", "Horizontaal scrollen"));
            rij("Pijltjes", T("sc_move", "Geselecteerd object verplaatsen (Shift = grote stap)"));
            rij("Del", T("sc_delete", "Geselecteerd object verwijderen"));
            rij("Esc", T("sc_deselect", "Selectie opheffen"));
            rij("F1", T("sc_thislist", "Dit overzicht"));

            y += 14;
            // The button is still created and placed when the path is empty or the file is
            // missing, only hidden, so the layout is the same either way.
            bool heeftFaq = !string.IsNullOrEmpty(faqPath) && File.Exists(faqPath);
            var faq = new Button { Text = T("sc_faq", "Veelgestelde vragen…"), Visible = heeftFaq };
            faq.SetBounds(18, y, 180, 26);
            faq.Click += (_, _) =>
            {
                // Quotes keep a path with spaces as one argument; a failure to start explorer is
                // ignored.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + faqPath + "\""); } catch { }
            };
            Controls.Add(faq);
            var ok = new Button { Text = T("sc_close", "Sluiten") };
            ok.SetBounds(362, y, 90, 26);
            ok.Click += (_, _) => Close();
            Controls.Add(ok);
            // Enter and Esc both close the dialog.
            AcceptButton = ok;
            CancelButton = ok;

            // Height is the last y plus the button height 26 plus a margin of 14. Trace: 14 + 3
            // headings × 20 + 12 rows × 19 + 8 + 8 + 14 gives y 332, so the client height is 372.
            ClientSize = new Size(470, y + 26 + 14);
        }

        /// <summary>Toon het overzicht, aangemeld bij het opgegeven venster.</summary>
        public static void ShowFor(IWin32Window owner, string faqPath)
        {
            try
            {
                // A form shown with ShowDialog is not disposed on close, so using disposes it
                // after the dialog returns.
                using var f = new ShortcutsForm(faqPath);
                f.ShowDialog(owner);
            }
            catch { }
        }
    }
}
