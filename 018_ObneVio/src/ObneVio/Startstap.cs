using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObneVio
{
    /// <summary>
    /// De rondleidingen van "Aan de slag" (het dashboard): een stap (kort: rlh, rhs, rsr, rds, lh ...) gaat van programma
    /// naar programma mee op de opdrachtregel; het programma koppelt zijn venster eraan en toont het
    /// <see cref="Startstapvenster"/> met de pagina's die het zelf maakt. Een stap is klaar als een pagina met
    /// <see cref="Pagina.Stand"/> in beeld kwam (ini Onboarding\Klaar_kort), of zie <see cref="Klaar"/>.
    /// </summary>
    public static class Startstap
    {
        private const string VLAG = "/startstap:";
        private static readonly Dictionary<Form, string> _stappen = new Dictionary<Form, string>();

        /// <summary>Eén pagina van een rondleiding: de tekst, de velden die hij aanwijst en de knoppen.</summary>
        public class Pagina
        {
            public Func<Control[]> Velden;
            public string Tekst = "";
            public string Knop;
            public Action Doe;
            public string Knop2;
            public Action Doe2;
            /// <summary>Op deze pagina is de stap gedaan: hij telt als klaar en het venster kan dicht.</summary>
            public bool Stand;
            public bool GeenVorige;
        }

        /// <summary>De pagina's die een programma van een rondleiding toont; Eerste is het aantal pagina's dat al in
        /// een ander programma kwam, Totaal het aantal van de hele rondleiding (0: deze pagina's).</summary>
        public class Actie
        {
            public string Kop = "";
            public int Eerste;
            public int Totaal;
            public Pagina[] Paginas = new Pagina[0];
        }

        /// <summary>Start een programma uit de programmamap met deze stap (en eventueel meer argumenten).</summary>
        public static Process Start(string exe, string kort, string args = "")
        {
            try
            {
                string argumenten = VLAG + kort + (string.IsNullOrEmpty(args) ? "" : " " + args);
                return Process.Start(new ProcessStartInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), argumenten) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n" + exe, "Evriza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
        }

        /// <summary>Als <see cref="Start"/>, met een melding over het eigen venster tot het andere programma in beeld is.</summary>
        public static void StartMetMelding(Form eigenaar, string exe, string kort, string args, string wacht)
        {
            Form melding = new Form
            {
                FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
                BackColor = Color.White, Size = new Size(360, 70),
            };
            melding.Controls.Add(new Label { Text = wacht, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Suitestijl.Inkt, Padding = new Padding(12) });
            melding.Show(eigenaar);
            melding.Location = new Point(eigenaar.Left + (eigenaar.Width - melding.Width) / 2, eigenaar.Top + (eigenaar.Height - melding.Height) / 2);
            Process p = Start(exe, kort, args);
            DateTime tot = DateTime.Now.AddSeconds(15);
            Timer klok = new Timer { Interval = 250 };
            EventHandler weg = null;
            weg = delegate
            {
                klok.Stop();
                klok.Dispose();
                eigenaar.Deactivate -= weg;
                melding.Close();
            };
            // het andere programma is in beeld zodra dit venster niet meer actief is
            eigenaar.Deactivate += weg;
            klok.Tick += (s, e) => { if (p == null || p.HasExited || DateTime.Now > tot) weg(s, e); };
            klok.Start();
        }

        /// <summary>De stap op de opdrachtregel (null: die van dit programma); "" als er geen is.</summary>
        public static string UitOpdrachtregel(string[] args)
        {
            foreach (string a in args ?? Environment.GetCommandLineArgs())
                if ((a ?? "").StartsWith(VLAG, StringComparison.OrdinalIgnoreCase))
                    return a.Substring(VLAG.Length).Trim();
            return "";
        }

        /// <summary>De stap van de rondleiding waarin dit venster staat; "" buiten een rondleiding.</summary>
        public static string StapBij(Form venster)
        {
            string kort;
            lock (_stappen) return venster != null && _stappen.TryGetValue(venster, out kort) ? kort : "";
        }

        internal static void Zet(Form venster, string kort)
        {
            lock (_stappen)
            {
                if (_stappen.ContainsKey(venster)) { _stappen[venster] = kort; return; }
                _stappen[venster] = kort;
            }
            venster.FormClosed += delegate { lock (_stappen) _stappen.Remove(venster); };
        }

        // Stappen die het werk al tellen (Verwerking): klaar zodra hun teller er is.
        private static readonly Dictionary<string, string> _tellers = new Dictionary<string, string>
        {
            { "pdf", "ok" }, { "sigset", Verwerking.TELLER_HANDTEKENING }, { "dsig", Verwerking.TELLER_ONDERTEKEND },
            { "rlh", Verwerking.TELLER_VOORBEELD }, { "rhs", Verwerking.TELLER_VOORBEELD_HANDTEKENING }, { "rsr", Verwerking.TELLER_VOORBEELD_MAIL },
        };

        /// <summary>Is deze stap ooit afgerond? Ook als zijn teller loopt of (conf) een adres een wachtwoord heeft.</summary>
        public static bool Klaar(string kort)
        {
            string teller;
            return FB.linivar("Onboarding", "Klaar_" + kort, "") == "1"
                || (_tellers.TryGetValue(kort ?? "", out teller) && Verwerking.Stand(teller) > 0)
                || (kort == "conf" && Wachtwoordportaal.EenAdresMetWachtwoord());
        }

        /// <summary>Deze stap is afgerond (ook buiten een pagina met Stand, bv. als het programma zelf het werk ziet gebeuren).</summary>
        public static void ZetKlaar(string kort)
        {
            if (!string.IsNullOrEmpty(kort)) FB.winivar("Onboarding", "Klaar_" + kort, "1");
        }

        /// <summary>
        /// Koppelt het hoofdvenster aan de stap op de opdrachtregel: zodra het in beeld is, komt het
        /// <see cref="Startstapvenster"/> met de pagina's van <paramref name="extra"/>, of anders met het veld dat
        /// <paramref name="aanwijzen"/> geeft. Zonder stap blijft alles zoals het was.
        /// </summary>
        public static Form Koppel(Form venster, string[] args, Func<string, Control> aanwijzen, Func<string, Actie> extra)
        {
            string kort = UitOpdrachtregel(args);
            if (kort == "") return venster;
            Zet(venster, kort);
            venster.Shown += delegate
            {
                venster.BeginInvoke((Action)delegate
                {
                    Actie actie = extra != null ? extra(kort) : null;
                    Control doel = actie == null && aanwijzen != null ? aanwijzen(kort) : null;
                    Startstapvenster.Toon(venster, kort, doel, actie);
                });
            };
            return venster;
        }
    }

    /// <summary>Het venstertje van een rondleiding naast het venster van het programma.</summary>
    public class Startstapvenster : Form
    {
        private readonly Form _eigenaar;
        private readonly string _kort;
        private readonly Startstap.Actie _actie;
        private readonly List<Startstap.Pagina> _paginas;
        private int _nu;

        private readonly Label _stap = new Label { AutoSize = true, ForeColor = Suitestijl.Grijs };
        private readonly Label _tekst = new Label { AutoSize = true, ForeColor = Suitestijl.Inkt, MaximumSize = new Size(340, 0), UseMnemonic = false };
        private readonly FlowLayoutPanel _knoppen = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, MaximumSize = new Size(340, 0) };

        private Startstapvenster(Form eigenaar, string kort, Startstap.Actie actie)
        {
            _eigenaar = eigenaar;
            _kort = kort;
            _actie = actie;
            _paginas = new List<Startstap.Pagina>(actie.Paginas ?? new Startstap.Pagina[0]);
            Suitestijl.ZetVenster(this, SystemFonts.MessageBoxFont);
            Text = actie.Kop ?? "";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(14);
            FlowLayoutPanel kolom = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            _tekst.Margin = new Padding(0, 6, 0, 10);
            kolom.Controls.AddRange(new Control[] { _stap, _tekst, _knoppen });
            Controls.Add(kolom);
        }

        /// <summary>Het open rondleidingsvenster van dit venster, of null.</summary>
        public static Startstapvenster Van(Form eigenaar)
        {
            return eigenaar == null ? null : eigenaar.OwnedForms.OfType<Startstapvenster>().FirstOrDefault(v => !v.IsDisposed);
        }

        /// <summary>
        /// Toont de rondleiding naast <paramref name="eigenaar"/>: de pagina's van <paramref name="actie"/>, of zonder
        /// actie één pagina met de uitleg van de stap bij <paramref name="doel"/>.
        /// </summary>
        public static Startstapvenster Toon(Form eigenaar, string kort, Control doel, Startstap.Actie actie)
        {
            if (eigenaar == null || eigenaar.IsDisposed) return null;
            if (actie == null)
            {
                string uitleg = Suitestijl.Tekst("DASHB_ONB_" + (kort ?? "").ToUpperInvariant() + "_UITLEG", "");
                if (uitleg == "") return null;
                actie = new Startstap.Actie
                {
                    Paginas = new[] { new Startstap.Pagina { Tekst = uitleg, Velden = doel == null ? null : (Func<Control[]>)(() => new[] { doel }) } }
                };
            }
            if (actie.Paginas == null || actie.Paginas.Length == 0) return null;
            Van(eigenaar)?.Close();
            Startstap.Zet(eigenaar, kort);
            Startstapvenster venster = new Startstapvenster(eigenaar, kort, actie);
            venster.Show(eigenaar);
            venster.Bekijk(0);
            return venster;
        }

        /// <summary>Toont deze pagina nu; <paramref name="inPlaats"/>: in plaats van de huidige, anders erna.</summary>
        public void ToonPagina(Startstap.Pagina pagina, bool inPlaats)
        {
            if (inPlaats) _paginas[_nu] = pagina;
            else _paginas.Insert(_nu + 1, pagina);
            Bekijk(inPlaats ? _nu : _nu + 1);
        }

        private void Bekijk(int nummer)
        {
            _nu = Math.Max(0, Math.Min(nummer, _paginas.Count - 1));
            Startstap.Pagina p = _paginas[_nu];
            int totaal = _actie.Totaal > 0 ? _actie.Totaal : _actie.Eerste + _paginas.Count;
            _stap.Text = string.Format(Suitestijl.Tekst("STARTSTAP_VAN", "Stap {0} van {1}"), _actie.Eerste + _nu + 1, totaal);
            _tekst.Text = p.Tekst ?? "";
            _knoppen.Controls.Clear();
            bool laatste = _nu == _paginas.Count - 1;
            if (p.Stand) Startstap.ZetKlaar(_kort);
            if (p.Stand || (laatste && p.Knop == null))
                Knop(Suitestijl.Tekst("STARTSTAP_KLAAR", "Klaar"), true, Close);
            else if (!laatste)
                Knop(Suitestijl.Tekst("STARTSTAP_VOLGENDE", "Volgende"), p.Knop == null, () => Bekijk(_nu + 1));
            if (p.Knop != null) Knop(p.Knop, true, p.Doe);
            if (p.Knop2 != null) Knop(p.Knop2, false, p.Doe2);
            if (_nu > 0 && !p.GeenVorige) Knop(Suitestijl.Tekst("STARTSTAP_VORIGE", "Vorige"), false, () => Bekijk(_nu - 1));
            PerformLayout();
            Plaats(p);
        }

        private void Knop(string tekst, bool primair, Action doe)
        {
            AccentKnop k = new AccentKnop { Text = tekst.Replace("&", "&&"), Primair = primair, Font = Font };
            k.PasBreedte(80);
            k.Click += delegate { doe?.Invoke(); };
            _knoppen.Controls.Add(k);
        }

        // Naast de aangewezen velden (rechts, anders eronder), zonder velden midden over het venster.
        private void Plaats(Startstap.Pagina p)
        {
            Control[] velden = new Control[0];
            try { velden = (p.Velden != null ? p.Velden() : null) ?? new Control[0]; }
            catch (Exception) { }
            Rectangle scherm = Screen.FromControl(_eigenaar).WorkingArea;
            Rectangle vak = Rectangle.Empty;
            foreach (Control c in velden.Where(c => c != null && c.Visible && c.IsHandleCreated))
            {
                Rectangle r = c.RectangleToScreen(c.ClientRectangle);
                vak = vak.IsEmpty ? r : Rectangle.Union(vak, r);
            }
            Point plek;
            if (vak.IsEmpty)
                plek = new Point(_eigenaar.Left + (_eigenaar.Width - Width) / 2, _eigenaar.Top + (_eigenaar.Height - Height) / 2);
            else if (vak.Right + 12 + Width <= scherm.Right)
                plek = new Point(vak.Right + 12, vak.Top);
            else
                plek = new Point(vak.Left, vak.Bottom + 12);
            Location = new Point(Math.Max(scherm.Left, Math.Min(plek.X, scherm.Right - Width)),
                                 Math.Max(scherm.Top, Math.Min(plek.Y, scherm.Bottom - Height)));
        }
    }

    /// <summary>De rondleiding van de digitale handtekening (rds): wat de ontvanger ziet, en waar het certificaat komt.</summary>
    public static class DsigRondleiding
    {
        public static Startstap.Actie Maak(Func<Control> aanwijzen)
        {
            Func<string, string, string> t = Suitestijl.Tekst;
            return new Startstap.Actie
            {
                Kop = t("STARTSTAP_RDS_KOP", "Rondleiding: de digitale handtekening"),
                Paginas = new[]
                {
                    new Startstap.Pagina { Tekst = t("STARTSTAP_RDS_1", "Een digitaal ondertekende PDF laat in de PDF-lezer van je ontvanger een balk zien: ondertekend door jou, en sinds het ondertekenen niet gewijzigd. Zo weet je ontvanger dat het document echt van jou komt.") },
                    new Startstap.Pagina { Tekst = t("STARTSTAP_RDS_2", "Verandert iemand het document na het ondertekenen, dan meldt de PDF-lezer dat de handtekening niet meer geldig is. Ook een kleine wijziging valt op.") },
                    new Startstap.Pagina { Tekst = t("STARTSTAP_RDS_3", "Een handtekening als afbeelding is een plaatje op de pagina: het ziet er vertrouwd uit, maar bewijst niets. De digitale handtekening zit in het bestand zelf en kan naast het plaatje staan.") },
                    new Startstap.Pagina
                    {
                        Velden = () => new[] { aanwijzen?.Invoke() },
                        Tekst = t("STARTSTAP_RDS_4", "Hier zet je het vinkje bij \"Documenten van deze set digitaal ondertekenen\" en kies je je certificaat, op een smartcard of USB-token. Elk document van deze set wordt dan ondertekend."),
                        Stand = true,
                    },
                },
            };
        }
    }

    /// <summary>Meet hoe lang een programma over zijn start doet, stap voor stap; de uitkomst gaat in de ini
    /// (DebugInfo\Startmeting_programma).</summary>
    public static class Startmeting
    {
        private static readonly List<string> _stappen = new List<string>();

        private static long Sinds()
        {
            try { return (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds; }
            catch (Exception) { return 0; }
        }

        public static void Stap(string naam)
        {
            lock (_stappen) _stappen.Add(naam + " " + Sinds().ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms");
        }

        public static void Klaar(string extra)
        {
            Stap("klaar");
            string regel;
            lock (_stappen) regel = string.Join(";", _stappen) + (string.IsNullOrEmpty(extra) ? "" : ";" + extra);
            try { FB.winivar("DebugInfo", "Startmeting_" + System.IO.Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]), regel); }
            catch (Exception) { }
        }
    }
}
