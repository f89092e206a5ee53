using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObneVio
{
    /// <summary>
    /// De huisstijl van de schermen van de suite: kleuren, letters en vertaalde teksten met een terugval.
    /// </summary>
    public static class Suitestijl
    {
        public static readonly Color Accent = Color.FromArgb(0, 102, 184);
        public static readonly Color Fond = Color.FromArgb(244, 246, 249);
        public static readonly Color Inkt = Color.FromArgb(33, 37, 41);
        public static readonly Color Grijs = Color.FromArgb(108, 117, 125);
        public static readonly Color Groen = Color.FromArgb(0, 140, 90);
        public static readonly Color Rood = Color.FromArgb(192, 40, 40);
        public static readonly Color Rand = Color.FromArgb(218, 222, 228);

        /// <summary>De tekst bij een sleutel uit de taaltabel; de terugval als die er niet is.</summary>
        public static string Tekst(string sleutel, string terugval)
        {
            string t = FB.trkw(sleutel);
            // A missing translation can come back empty or as "*"; both give the fallback. A
            // literal backslash-n in the table becomes a real line break.
            return string.IsNullOrEmpty(t) || t == "*" ? terugval : t.Replace("\\n", "\n");
        }

        /// <summary>De letter van de suite in deze grootte; de aanroeper ruimt hem op.</summary>
        public static Font Lettertype(float grootte, FontStyle stijl)
        {
            return new Font("Segoe UI", grootte, stijl);
        }

        /// <summary>Geeft een venster de letter, de kleuren en de schaal van de suite.</summary>
        public static void ZetVenster(Form venster, Font letter)
        {
            // Positions and sizes are set in fixed pixels by the callers; automatic scaling would
            // shift them.
            venster.AutoScaleMode = AutoScaleMode.None;
            venster.Font = letter;
            venster.BackColor = Fond;
            venster.ForeColor = Inkt;
            venster.StartPosition = FormStartPosition.CenterScreen;
        }
    }

    /// <summary>
    /// Het venster van de suite: de titel bovenaan (de kaarten beginnen daaronder), kaarten, en een voetregel met links.
    /// </summary>
    public class SuiteForm : Form
    {
        public readonly Font FTekst = Suitestijl.Lettertype(9f, FontStyle.Regular);
        public readonly Font FKlein = Suitestijl.Lettertype(8f, FontStyle.Regular);
        public readonly Font FKop = Suitestijl.Lettertype(10f, FontStyle.Bold);
        private readonly Font _fTitel = Suitestijl.Lettertype(14f, FontStyle.Bold);
        private readonly FlowLayoutPanel _voet = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent };

        public SuiteForm()
        {
            Suitestijl.ZetVenster(this, FTekst);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            DoubleBuffered = true;
            Controls.Add(_voet);
        }

        /// <summary>Een link in de voetregel (help, licentie, instellingen), in de volgorde van toevoegen.</summary>
        public Voetlink VoegVoetlinkToe(string tekst, EventHandler klik)
        {
            Voetlink link = new Voetlink { Text = tekst, Font = FKlein };
            // Handlers get the Voetlink as sender and plain EventArgs; a null handler is ignored.
            link.LinkClicked += (s, e) => klik?.Invoke(link, EventArgs.Empty);
            _voet.Controls.Add(link);
            return link;
        }

        /// <summary>Maakt het venster af: de inhoud loopt tot <paramref name="hoogte"/>, daaronder de voetregel.</summary>
        public void SluitAf(int hoogte, int breedte)
        {
            bool links = false;
            // Visible is false for every child while the form is still hidden, so SluitAf before
            // Show would find no links. For a Voetlink it reads Zichtbaar, the value that was last
            // requested.
            foreach (Control c in _voet.Controls) links |= c is Voetlink ? ((Voetlink)c).Zichtbaar : c.Visible;
            // The footer starts 4 px below the content and is aligned with the title's left edge
            // at 22.
            _voet.Location = new Point(22, hoogte + 4);
            // With a visible link the footer gets its own height plus 12 px; otherwise only 14 px
            // of bottom margin. For example, hoogte 300 with a 20 px footer gives 332; with no
            // links, 314.
            ClientSize = new Size(breedte, hoogte + (links ? _voet.Height + 12 : 14));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The title sits in a 32 px band from y 14, with 22 px margins on both sides. Long
            // titles end in an ellipsis, and & is shown as itself.
            TextRenderer.DrawText(e.Graphics, Text, _fTitel, new Rectangle(22, 14, ClientSize.Width - 44, 32), Suitestijl.Inkt,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The title is painted here, not by the system, so a new Text needs a repaint.
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            // These fonts belong to the form and go when it does.
            if (disposing) { FTekst.Dispose(); FKlein.Dispose(); FKop.Dispose(); _fTitel.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>Een wit vlak met een titel; de inhoud begint op <see cref="InhoudTop"/>.</summary>
    public class Kaart : Panel
    {
        private string _titel = "";

        public Kaart()
        {
            BackColor = Color.White;
            DoubleBuffered = true;
        }

        /// <summary>
        /// Null is stored as an empty title.
        /// </summary>
        public string Titel { get { return _titel; } set { _titel = value ?? ""; Invalidate(); } }

        /// <summary>
        /// Content starts under the title, which is drawn at y 12.
        /// </summary>
        public int InhoudTop { get { return 40; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Font kop = Suitestijl.Lettertype(10f, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, _titel, kop, new Point(14, 12), Suitestijl.Inkt, TextFormatFlags.NoPrefix);
            using (Pen rand = new Pen(Suitestijl.Rand))
                e.Graphics.DrawRectangle(rand, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>Het vak waarop bestanden en mappen gesleept worden; <see cref="Gedropt"/> geeft hun paden.</summary>
    public class Dropzone : Control
    {
        /// <summary>Waar het vak voor is (merge, split).</summary>
        public string Merk { get; set; }

        public event Action<string[]> Gedropt;

        public Dropzone()
        {
            AllowDrop = true;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(240, 246, 252);
            ForeColor = Suitestijl.Accent;
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            // Only file drops are accepted, and only as a copy.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            string[] paden = e.Data.GetData(DataFormats.FileDrop, false) as string[];
            // Gedropt fires only for a non-empty list of paths.
            if (paden != null && paden.Length > 0) Gedropt?.Invoke(paden);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen streep = new Pen(Suitestijl.Accent) { DashStyle = DashStyle.Dash })
                e.Graphics.DrawRectangle(streep, 0, 0, Width - 1, Height - 1);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>Een platte knop; de primaire knop is gevuld in de accentkleur.</summary>
    public class AccentKnop : Button
    {
        private bool _primair;

        public AccentKnop()
        {
            FlatStyle = FlatStyle.Flat;
            Height = 30;
            Cursor = Cursors.Hand;
            Kleuren();
        }

        public bool Primair { get { return _primair; } set { _primair = value; Kleuren(); } }

        /// <summary>Zo breed als de tekst vraagt, maar niet smaller dan <paramref name="minimaal"/>.</summary>
        public void PasBreedte(int minimaal)
        {
            // The 28 px makes room for padding and border. For example, text 80 px wide with a
            // minimum of 90 gives 108.
            Width = Math.Max(minimaal, TextRenderer.MeasureText(Text ?? "", Font).Width + 28);
        }

        private void Kleuren()
        {
            BackColor = _primair ? Suitestijl.Accent : Color.White;
            ForeColor = _primair ? Color.White : Suitestijl.Accent;
            FlatAppearance.BorderColor = _primair ? Suitestijl.Accent : Suitestijl.Rand;
        }
    }

    /// <summary>Een link in de voetregel van een <see cref="SuiteForm"/>.</summary>
    public class Voetlink : LinkLabel
    {
        public Voetlink()
        {
            AutoSize = true;
            LinkColor = Suitestijl.Grijs;
            ActiveLinkColor = Suitestijl.Accent;
            LinkBehavior = LinkBehavior.HoverUnderline;
            Margin = new Padding(0, 0, 16, 0);
        }

        private bool _zichtbaar = true;

        /// <summary>Of de link getoond moet worden, ook zolang het venster nog verborgen is.</summary>
        internal bool Zichtbaar { get { return _zichtbaar; } }

        /// <summary>
        /// Records the requested visibility before the base call, so Zichtbaar holds it even while
        /// the parent hides the link.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            _zichtbaar = value;
            base.SetVisibleCore(value);
        }
    }

    /// <summary>Een venster dat een ander programma opent, komt anders achter het venster van dat programma.</summary>
    public static class Voorgrond
    {
        public static Form Bij(Form venster)
        {
            // Runs once the form first appears. Briefly setting TopMost lifts it above other
            // programs' windows; restoring the old value afterwards leaves it a normal window.
            venster.Shown += delegate
            {
                bool boven = venster.TopMost;
                venster.TopMost = true;
                venster.Activate();
                venster.TopMost = boven;
            };
            return venster;
        }
    }

    /// <summary>Control.DeviceDpi (.NET 4.7) is er niet in de WinForms van Mono; daar telt het scherm als 96 dpi.</summary>
    public static class Beeld
    {
        public static int Dpi(Control c)
        {
            try { return DeviceDpi(c); }
            catch (MissingMethodException) { return 96; }
        }

        /// <summary>
        /// NoInlining keeps the read of DeviceDpi in its own method. Where that member is missing,
        /// the MissingMethodException is then raised when this method is compiled, inside the try
        /// in Dpi. Inlined, it would be raised while compiling Dpi itself, outside the catch.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int DeviceDpi(Control c) { return c.DeviceDpi; }
    }
}
