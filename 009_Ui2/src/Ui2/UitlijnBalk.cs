/*
 * Provides the alignment math and two small toolbars: one for aligning selected frames, and a
 * search bar. Uitlijnen takes frame rectangles and returns repositioned copies without resizing
 * them. UitlijnBalk only reports the chosen action as a number through Gekozen and enables buttons
 * from counts given to ZetAantal. ZoekBalk waits for a typing pause, or Enter, before raising
 * ZoekTermGewijzigd. It raises Springen for previous or next and Gesloten for closing, and shows
 * the match count set through ZetTelling.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PDFixer;

namespace PDFixer.Ui2
{
    // Werk: het uitlijnpaneel.

    // Kaders uitlijnen: links naar de kleinste linkerrand, rechts naar de grootste rechterrand;
    // de maten van de kaders blijven gelijk.
    internal static class Uitlijnen
    {
        // Alles naar het midden van de gezamenlijke breedte, zonder de grootte te wijzigen.
        public static RectangleF[] Midden(RectangleF[] kaders)
        {
            // Each method works on a copy of the array, so the caller's array is never changed.
            // With fewer than two frames the copy comes back unmoved.
            var res = (RectangleF[])kaders.Clone();
            if (res.Length < 2) return res;
            float links = float.MaxValue, rechts = float.MinValue;
            foreach (var k in kaders)
            {
                if (k.X < links) links = k.X;
                if (k.Right > rechts) rechts = k.Right;
            }
            // Example: frames at X 0 with width 10 and at X 30 with width 20. The span is 0 to 50,
            // the centre is 25, and the frames move to X 20 and X 15.
            float hart = (links + rechts) / 2f;
            for (int i = 0; i < res.Length; i++)
                res[i] = new RectangleF(hart - res[i].Width / 2, res[i].Y, res[i].Width, res[i].Height);
            return res;
        }

        // Randen gelijk zetten. rechts: de rechterrand van alles wordt die ene lijn.
        public static RectangleF[] Uit(RectangleF[] kaders, bool rechts)
        {
            var res = (RectangleF[])kaders.Clone();
            if (res.Length < 2) return res;
            float lijn = rechts ? float.MinValue : float.MaxValue;
            foreach (var k in kaders)
            {
                if (rechts) { if (k.Right > lijn) lijn = k.Right; }
                else if (k.X < lijn) lijn = k.X;
            }
            for (int i = 0; i < res.Length; i++)
                res[i] = new RectangleF(rechts ? lijn - res[i].Width : lijn,
                                        res[i].Y, res[i].Width, res[i].Height);
            return res;
        }

        // De tussenruimte gelijk maken: de bovenste en de onderste kaders blijven staan,
        // de rest verschuift. Met drie of meer kaders.
        public static RectangleF[] Verdeel(RectangleF[] kaders)
        {
            var res = (RectangleF[])kaders.Clone();
            // Fewer than three frames leaves nothing between the ends to distribute, so the copy
            // is returned unchanged.
            if (res.Length < 3) return res;
            var idx = new int[res.Length];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            // Indices are sorted by top edge; the frames themselves keep their array positions.
            // Frames with equal Y may come in any order.
            Array.Sort(idx, (a, b) => kaders[a].Y.CompareTo(kaders[b].Y));
            float boven = kaders[idx[0]].Y;
            // The bottom line is the Bottom of the frame with the largest Y, not necessarily the
            // lowest Bottom.
            float onder = kaders[idx[kaders.Length - 1]].Bottom;
            float totaal = 0;
            foreach (var k in kaders) totaal += k.Height;
            // The gap can be negative when the frames overlap. Example: frames at Y 0, 15 and 50,
            // each 10 high. Top 0, bottom 60, total height 30, gap 15; the new Y values are 0, 25
            // and 50.
            float tussen = (onder - boven - totaal) / (res.Length - 1);
            float y = boven;
            foreach (int i in idx)
            {
                var k = kaders[i];
                res[i] = new RectangleF(k.X, y, k.Width, k.Height);
                y += k.Height + tussen;
            }
            return res;
        }
    }

    // Het paneel zelf; draait niets, het meldt welke knop er gedrukt is
    internal class UitlijnBalk : Panel
    {
        private readonly FlatKnop _verdeel;     // wordt uit bij minder dan drie kaders
        private readonly FlatKnop _maat;                // wordt uit bij minder dan twee objecten
        private const int Marge = 6, Knop = 30;
        public event Action<int> Gekozen;       // 0 = links, 1 = midden, 2 = rechts, 3 = verdelen, 4 = verwijderen, 5 = zelfde maat

        public UitlijnBalk()
        {
            BackColor = Theme.Vlak;
            Height = 34;
            Visible = false;
            DoubleBuffered = true;
            int x = Marge;
            x = VoegKnop(x, RailIcoon.Actie.UitlijnLinks, 0, TekstFlyout.Vertaal("ui2_uitl_links", "Links uitlijnen"));
            x = VoegKnop(x, RailIcoon.Actie.UitlijnMidden, 1, TekstFlyout.Vertaal("ui2_uitl_midden", "Centreren"));
            x = VoegKnop(x, RailIcoon.Actie.UitlijnRechts, 2, TekstFlyout.Vertaal("ui2_uitl_rechts", "Rechts uitlijnen"));
            x = VoegKnop(x, RailIcoon.Actie.Verdelen, 3, TekstFlyout.Vertaal("ui2_sel_verdeel_v", "Gelijke tussenruimte, van boven naar beneden"));
            // The button just added is the last control, which is how the distribute and same-size
            // buttons are kept for ZetAantal.
            _verdeel = (FlatKnop)Controls[Controls.Count - 1];
            x = VoegKnop(x, RailIcoon.Actie.ZelfdeMaat, 5, TekstFlyout.Vertaal("ui2_sel_samesize", "Zelfde maat als het eerst gekozen object"));
            _maat = (FlatKnop)Controls[Controls.Count - 1];
            // Marge adds extra space before the delete button, setting it apart from the alignment
            // buttons.
            x = VoegKnop(x + Marge, RailIcoon.Actie.Verwijderen, 4, TekstFlyout.Vertaal("ui2_sel_weg", "Selectie verwijderen"));
            // Example: the buttons sit at X 6, 39, 72, 105 and 138, then delete at 177. x ends at
            // 210, giving a width of 213 with a 6 px right margin.
            Width = x - 3 + Marge;
        }

        // Zet de knoppen aan of uit naar het aantal gekozen kaders en objecten
        public void ZetAantal(int aantal, int objecten = 0)
        {
            _verdeel.Enabled = aantal >= 3;
            // objecten defaults to 0, so a call with one argument always disables the same-size
            // button.
            _maat.Enabled = objecten >= 2;
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this tooltip exists when VoegKnop
        /// uses it.
        /// </summary>
        private readonly ToolTip _tip = new ToolTip { InitialDelay = 500 };

        private int VoegKnop(int x, RailIcoon.Actie icoon, int keuze, string uitleg)
        {
            var knop = new FlatKnop
            {
                ActieIcoon = icoon,
                Bounds = new Rectangle(x, 5, Knop, Height - 10)
            };
            _tip.SetToolTip(knop, uitleg);
            // The handler is copied before it is called, and an exception from a subscriber is
            // logged instead of escaping the click.
            knop.Click += (s, e) => { var h = Gekozen; try { if (h != null) h(keuze); } catch (Exception fout) { Ui2Log.Fout("uitlijnbalk", fout); } };
            Controls.Add(knop);
            // Returns the next X position: button width plus a 3 px gap.
            return x + Knop + 3;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.RandDonker))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    internal class ZoekTreffer
    {
        public int Pagina;
        public RectangleF Vak;
    }

    internal class ZoekBalk : Panel
    {
        public event Action<string> ZoekTermGewijzigd;
        public event Action<int> Springen;
        public event EventHandler Gesloten;

        private readonly TextBox _vak = new TextBox();
        private readonly Label _telling = new Label();
        private readonly Timer _wacht = new Timer();

        public ZoekBalk()
        {
            Size = new Size(346, 40);
            BackColor = Theme.Vlak;
            Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.Rand))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };

            _vak.Font = Theme.Normaal;
            _vak.BorderStyle = BorderStyle.FixedSingle;
            _vak.SetBounds(10, 9, 168, 22);
            // Each keystroke restarts the 250 ms timer, so the term is reported only after typing
            // pauses.
            _vak.TextChanged += (s, e) => { _wacht.Stop(); _wacht.Start(); };
            _vak.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Enter stops the pending timer and reports the term at once, before jumping;
                    // this keeps the jump on the current text. Shift+Enter jumps backwards.
                    _wacht.Stop();
                    MeldTerm();
                    if (Springen != null) Springen(e.Shift ? -1 : 1);
                    // Suppressing the key press keeps Enter and Escape from reaching the text box
                    // as characters.
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    if (Gesloten != null) Gesloten(this, EventArgs.Empty);
                    e.SuppressKeyPress = true;
                }
            };
            Controls.Add(_vak);

            _telling.Font = Theme.Klein;
            _telling.ForeColor = Theme.TekstZacht;
            _telling.TextAlign = ContentAlignment.MiddleRight;
            _telling.SetBounds(180, 9, 62, 22);
            Controls.Add(_telling);

            Controls.Add(Knop("▲", 248, () => { if (Springen != null) Springen(-1); }));
            Controls.Add(Knop("▼", 279, () => { if (Springen != null) Springen(1); }));
            Controls.Add(Knop("✕", 310, () => { if (Gesloten != null) Gesloten(this, EventArgs.Empty); }));

            _wacht.Interval = 250;
            // The timer stops itself on each tick, so one pause produces one report.
            _wacht.Tick += (s, e) => { _wacht.Stop(); MeldTerm(); };
        }

        private Button Knop(string tekst, int x, Action doe)
        {
            var b = new Button { Text = tekst };
            b.SetBounds(x, 8, 27, 24);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Theme.AccentHover;
            b.BackColor = Theme.Vlak;
            b.ForeColor = Theme.Tekst;
            b.Font = Theme.Klein;
            b.Cursor = Cursors.Hand;
            // The buttons are left out of the tab order, so Tab does not move focus onto them.
            b.TabStop = false;
            b.Click += (s, e) => doe();
            return b;
        }

        private void MeldTerm()
        {
            if (ZoekTermGewijzigd != null) ZoekTermGewijzigd(_vak.Text);
        }

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Sends a translated text to the text box's native window once this panel's handle
            // exists; any failure is ignored.
            try { SendMessage(_vak.Handle, 0x1501, (IntPtr)1, TekstFlyout.Vertaal("ui2_zoek_ph", "Zoeken in document")); }
            catch { }
        }

        public void FocusVak() { _vak.Focus(); _vak.SelectAll(); }

        public void ZetTelling(int actueel, int totaal, bool termLeeg)
        {
            // An empty term clears the count. Zero matches show a translated word in red;
            // otherwise the text reads as "current/total", for example "2/7".
            if (termLeeg) { _telling.Text = ""; return; }
            if (totaal == 0)
            {
                _telling.Text = TekstFlyout.Vertaal("ui2_zoek_geen", "geen");
                _telling.ForeColor = Color.Firebrick;
            }
            else
            {
                _telling.Text = actueel + "/" + totaal;
                _telling.ForeColor = Theme.TekstZacht;
            }
        }
    }
}
