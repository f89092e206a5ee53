/*
 * Builds and draws a launcher window whose cards, offer banner, onboarding panel, three-step tour
 * and footer are painted by hand. BouwTegels fills the card groups and re-derives the onboarding
 * state from ini settings. ZetMaat measures the same layout to size the window, and OnPaint
 * repeats that layout with drawing switched on. Painting stores each hit rectangle, and
 * OnMouseMove and OnMouseClick test the pointer against those stored rectangles, so clicks act on
 * what was last painted. Actions that change the licence or settings end in HerbouwScherm, which
 * clears the groups, rebuilds, resizes and repaints; background callbacks come back through
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using ObneVio;

namespace BradeTo
{
    /// <summary>
    /// Startscherm van de suite: vier groepen met de voornaamste programma's.
    /// </summary>
    public class DashboardForm : Form
    {
        /// <summary>
        /// One card. Vak and the other rectangles are rewritten on every layout pass, and the hover
        /// flags are set by OnMouseMove, so both describe the most recent paint.
        /// </summary>
        private class Tegel
        {
            /// <summary>
            /// Icon key handed to DashIcons.Teken. The value "profiler" also lets the Shown handler
            /// find the SendReady card.
            /// </summary>
            public string Merk;
            /// <summary>
            /// Text-table keys for the title and the description, resolved through Tekst, so a
            /// missing entry shows the key itself.
            /// </summary>
            public string TitelKey;
            public string TekstKey;
            /// <summary>
            /// NootKey is the tooltip text key, and ZetTegelTip ignores cards without it. Noot is
            /// literal text drawn below the card body when the card has no offer.
            /// </summary>
            public string NootKey;
            public string Noot;
            // run: programma waarmee het eerste document wordt gemaakt
            public string Exe;
            /// <summary>
            /// Card bounds set by Indeling: width KB, and height KH plus the extra space of the
            /// tallest card in its row.
            /// </summary>
            public Rectangle Vak;
            public bool Hover;
            // Aanbod = "mail": knop en strook vragen om de gids.
            // Aanbod = "30": knop start de aangeboden SendReady-proef van 30 dagen.
            // Aanbod = "plek": knop neemt een SendReady-plek uit de licentie.
            // Elke andere waarde: knop zet SendReady aan tijdens de proef.
            public string Aanbod = "";
            // Server heeft voorrang op Aanbod: het aanbod wordt elders bepaald.
            public AanbodInfo Server;
            /// <summary>
            /// Offer button bounds. Hit tests check Aanbod first, so a stale value here is ignored
            /// on cards without an offer.
            /// </summary>
            public Rectangle KnopVak;
            public bool KnopHover;
            // Links onder de kaart: informatie en video.
            public string InfoUrl = "";
            /// <summary>
            /// Label for the info link. When it is null, InfoLinkTekst uses the generic "more
            /// information" text.
            /// </summary>
            public string InfoTekst;
            /// <summary>
            /// Info and video link bounds are reset to empty at the start of TekenInfoLink, so a
            /// link that is no longer drawn stops reacting to the mouse.
            /// </summary>
            public Rectangle InfoVak;
            public bool InfoHover;
            public string VideoUrl = "";
            public Rectangle VideoVak;
            public bool VideoHover;
            /// <summary>
            /// Cards without a program are drawn muted, get no hover and start nothing on click.
            /// These are the printer and ribbon cards, and the SendReady card while it is not
            /// active. Their links and offer button still respond.
            /// </summary>
            public bool Info { get { return string.IsNullOrEmpty(Exe); } }
        }

        /// <summary>
        /// A heading plus its cards. Indeling lays the cards out KOL per row, in list order.
        /// </summary>
        private class Groep
        {
            /// <summary>
            /// Header text key. An empty lookup or "*" shows the key itself, upper-cased like the
            /// other headers.
            /// </summary>
            public string KopKey;
            public List<Tegel> Tegels = new List<Tegel>();
        }

        // ----- onboarding: de volgorde van het team -----
        private class OnbStap
        {
            /// <summary>
            /// Row title key. Terugval is the text used when the table has no entry for it.
            /// </summary>
            public string TekstKey;
            public string Terugval;
            /// <summary>
            /// Program started from the step button, relative to the application folder. It is
            /// empty for the installation step, which has no button.
            /// </summary>
            public string Exe;
            public string Args = "";   // extra argument, bijvoorbeeld /voorbeeld
            public string Kort;        // korte naam van de stap, bijvoorbeeld "lh"
            /// <summary>
            /// Read once from Startstap.Klaar when the step is built, so a step finished elsewhere
            /// only shows as done after the next rebuild.
            /// </summary>
            public bool Klaar;
            /// <summary>
            /// When true and the program file exists, the click goes through Startstap instead of
            /// plain Start.
            /// </summary>
            public bool Uitlegvenster;
            public string Uitleg;      // wat er gebeurt als je deze stap opent
            public string KlaarTekst;  // waar het vinkje vandaan komt
            public string Knop;        // opschrift van de knop
            /// <summary>
            /// The row, button, link and defer rectangles are written while painting, and the
            /// button, link and defer ones are reset to empty before each row is drawn.
            /// </summary>
            public Rectangle RijVak;   // de hele regel klikt open
            public Rectangle KnopVak;
            public string LinkTekst = "";  // lage-drempel-link, bijvoorbeeld "Hoe kom ik aan een certificaat?"
            public string LinkUrlKey = ""; // sleutel met de URL, bijvoorbeeld DSIG_CERT_URL
            public string LaterTekst = ""; // alleen zichtbaar bij uit te stellen stappen
            public Rectangle LinkVak;
            public Rectangle LaterVak;
        }

        /// <summary>
        /// Een stap voor de onboarding-lijst.
        /// Uitleg: wat er achter de knop gebeurt. KlaarTekst: waar het vinkje vandaan komt.
        /// Knop: het opschrift van de knop. De teksten komen uit de teksttabel, met de
        /// meegegeven tekst als terugval.
        /// </summary>
        private static OnbStap MaakStap(string kort, string tekstKey, string terugval, string exe, string args,
            bool uitlegvenster, string uitleg, string klaar, string knop)
        {
            // The derived keys follow the short name. For example, kort "lh" yields
            // DASHB_ONB_LH_UITLEG, DASHB_ONB_LH_KLAAR and DASHB_ONB_LH_KNOP, and each falls back
            // to the passed text.
            string basis = "DASHB_ONB_" + kort.ToUpperInvariant();
            return new OnbStap
            {
                Kort = kort, TekstKey = tekstKey, Terugval = terugval, Exe = exe, Args = args ?? "",
                Uitlegvenster = uitlegvenster, Klaar = Startstap.Klaar(kort),
                Uitleg = Tekst2(basis + "_UITLEG", uitleg),
                KlaarTekst = Tekst2(basis + "_KLAAR", klaar),
                Knop = Tekst2(basis + "_KNOP", knop)
            };
        }

        /// <summary>
        /// Card geometry in pixels. Three cards of KB wide, with 10 between them and MARGE on both
        /// sides, give the client width used by ZetMaat: 22 + 3 × 346 − 10 + 22 = 1072.
        /// </summary>
        private const int KB = 336;
        private const int KH = 86;
        private const int GAP = 10;
        private const int MARGE = 22;
        private const int KOL = 3;
        /// <summary>
        /// Icon square size. Card text starts at 14 + IK + 12 from the card's left edge.
        /// </summary>
        private const int IK = 44;
        /// <summary>
        /// Height of the chip and offer buttons. It is also added as padding to chip widths and
        /// kept free on the right of the step body.
        /// </summary>
        private const int KNOP_H = 26;
        /// <summary>
        /// Height of one link line and of a heading row. Several offsets reuse it as a general
        /// spacing.
        /// </summary>
        private const int LINK_H = 20;

        /// <summary>
        /// Fonts made once in the constructor through Lettertype and shared by the drawing code.
        /// </summary>
        private Font _fTitel;
        private Font _fTekst;
        private Font _fKop;
        private Font _fGroot;
        private Font _fKlein;

        /// <summary>
        /// Filled by BouwTegels, which only appends. Every rebuild path clears the list first;
        /// without that, cards would appear twice.
        /// </summary>
        private readonly List<Groep> _groepen = new List<Groep>();
        /// <summary>
        /// The only real control on the form. Its state is saved under DashBoard/Exit on closing,
        /// and it decides whether Start closes the dashboard after launching a program.
        /// </summary>
        private readonly CheckBox _chkSluiten = new CheckBox();
        /// <summary>
        /// Footer texts set by LicentieBijwerken. LicentieNaRonde compares them to decide whether a
        /// rebuild is needed.
        /// </summary>
        private string _licentie = "";
        private string _proefVerlopen = "";
        /// <summary>
        /// Total measured height, including the footer. TekenVoet places the footer from it, and
        /// the checkbox is positioned from it.
        /// </summary>
        private int _inhoudHoogte;
        /// <summary>
        /// Compact mode, chosen by ZetMaat when the content does not fit: no group headings and
        /// smaller spacing.
        /// </summary>
        private bool _zonderKoppen;
        /// <summary>
        /// When above zero, this replaces the screen's working-area height in ZetMaat.
        /// </summary>
        private int _proefWerkhoogte;
        /// <summary>
        /// Version line for the top-right corner, built in OnLoad.
        /// </summary>
        private string _versie = "";

        // Eén keer tellen per sessie, ook als het scherm opnieuw wordt opgebouwd.
        private static bool _aanbodGeteld;
        /// <summary>
        /// Both flags are static, so they survive rebuilds. The banner is counted as shown once per
        /// process, and once it is dismissed or answered it stays hidden for the rest of the
        /// process.
        /// </summary>
        private static bool _aanbodAf;

        private const int BANNER_H = 44;

        // Het bord: nieuwste passende aanbod, of het oude mailvraag-bord.
        private AanbodInfo _bannerServer;
        /// <summary>
        /// BouwTegels sets at most one of these. A server offer wins; otherwise the mail request is
        /// shown when Aanbod.MoetVragen agrees.
        /// </summary>
        private bool _bannerMail;
        /// <summary>
        /// Banner, button and close rectangles from TekenAanbodBalk. Hit tests also require an
        /// active banner, so stale values do nothing.
        /// </summary>
        private Rectangle _bannerVak;
        private Rectangle _bannerKnopVak;
        private Rectangle _bannerSluitVak;
        private bool _bannerKnopHover;
        private bool _bannerSluitHover;
        // Aantal teksten dat niet past.
        private int _nietPassend;

        // ----- onboarding -----
        private const int ONB_RIJ = 22;
        /// <summary>
        /// Indent of the step body, measured from MARGE.
        /// </summary>
        private const int ONB_INSPRING = 42;
        private const int TOUR_STAPPEN = 3;
        /// <summary>
        /// True while the onboarding panel is shown. OnbBepaal sets it, and resets it to false on
        /// any failure.
        /// </summary>
        private bool _onbActief;
        /// <summary>
        /// Chosen goal, from the Onboarding/Doel setting. An empty value shows the goal chooser.
        /// </summary>
        private string _onbDoel = "";
        /// <summary>
        /// The installation step first, then the goal's steps. The array is empty while no goal is
        /// chosen and after a goal is finished.
        /// </summary>
        private OnbStap[] _onbStappen = new OnbStap[0];
        // De doelen waaruit het team kiest; "akk" is de route Versturen met akkoord.
        private static readonly string[] ONB_DOELEN = { "lh", "sign", "dsig", "send", "conf", "akk" };
        /// <summary>
        /// Short name of the step whose button is under the pointer, or empty when there is none.
        /// </summary>
        private string _onbKnopHover = "";
        /// <summary>
        /// Open step. Null means OnbOpenBepalen picks the first unfinished step; an empty string
        /// means the user folded the open step shut; any other value names the open step.
        /// </summary>
        private string _onbOpenKort = null;
        /// <summary>
        /// Whether the open step was already done when it became open. A step that turns done while
        /// open hands focus to the next step, while a done step opened on purpose stays open.
        /// </summary>
        private bool _onbOpenWasKlaar;
        /// <summary>
        /// Hover key for the link row: the short name for the help link, or "later:" plus the short
        /// name for the defer link.
        /// </summary>
        private string _onbLinkHover = "";
        /// <summary>
        /// One chip rectangle per goal, matching the six entries of ONB_DOELEN. Slots beyond the
        /// number of visible goals are emptied when drawing.
        /// </summary>
        private readonly Rectangle[] _onbChipVak = new Rectangle[6];
        /// <summary>
        /// -1 means no chip or row is under the pointer.
        /// </summary>
        private int _onbChipHover = -1;
        private int _onbRijHover = -1;
        private Rectangle _onbVak;
        private Rectangle _onbSluitVak;
        private Rectangle _onbTerugVak;
        private bool _onbTerugHover;
        private bool _onbSluitHover;

        // ----- rondleiding -----
        private int _tourStap = -1;
        /// <summary>
        /// Only when this is true does TourEinde report the outcome to Verwerking.Rondleiding.
        /// Restarting the tour from the footer clears it.
        /// </summary>
        private bool _tourTellen;
        private Rectangle _tourActieVak;
        private Rectangle _tourActie2Vak;
        private Rectangle _tourVolgendeVak;
        private Rectangle _tourOverslaanVak;
        private Rectangle _tourVorigeVak;
        private Rectangle _tourOpnieuwVak;
        private bool _tourOpnieuwHover;
        /// <summary>
        /// Name of the tour button under the pointer. The click handler dispatches on this value,
        /// so tour buttons react to what OnMouseMove last found.
        /// </summary>
        private string _tourHover = "";
        /// <summary>
        /// Footer link rectangles, rebuilt by TekenVoet on every paint and empty when the link is
        /// hidden.
        /// </summary>
        private Rectangle _helpVak;
        private Rectangle _onbOpnieuwVak;
        private bool _onbOpnieuwHover;
        private bool _helpHover;

        // Bij het tonen meteen het SendReady-aanbod van de kaart starten.
        public static bool SendReadyProefBijStart;

        /// <summary>
        /// Cached licence check, shared with the static Merknaam. It is set back to null after a
        /// licence change, so the next reader asks again.
        /// </summary>
        private static bool? _sendReady;

        /// <summary>
        /// Set by OnbBepaal from Wachtwoordportaal.Beschikbaar. It selects the portal wording for
        /// the password step and for the setup line.
        /// </summary>
        private bool _onbPortaal;

        /// <summary>
        /// Set when ZetMaat runs while the window is minimized. The Resize handler measures again
        /// once the window is restored.
        /// </summary>
        private bool _maatLater;

        /// <summary>
        /// The setup separator is used both to measure in InrichtenApart and to offset drawing in
        /// TekenOnboarding, so the two stay in step.
        /// </summary>
        private const string INRICHTEN_SCHEIDING = "  ·  ";
        private const string LINK_SCHEIDING = "  ·  ";

        private const TextFormatFlags REDEN_VLAG = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

        /// <summary>
        /// Footer height. The same value is also the top offset of the content when headings are
        /// shown, and the top of the chips in the onboarding panel.
        /// </summary>
        private const int VOET_H = 58;

        /// <summary>
        /// Rectangles for the renew button and the licence-entry link. Only one of the two is drawn
        /// per paint.
        /// </summary>
        private Rectangle _verlengVak;
        private bool _verlengHover;
        private Rectangle _licInvoerVak;
        private bool _licInvoerHover;

        /// <summary>
        /// Created on first use. _tipTegel remembers the card whose note is shown, so the tooltip
        /// is only reset when the pointer moves to another card.
        /// </summary>
        private ToolTip _tegelTip;
        private Tegel _tipTegel;

        // ----------------------------------------------------------
        // Licentieaanvraag bij de beheerder
        // ----------------------------------------------------------

        // Eén aanvraag tegelijk; terwijl hij bij de beheerder nog in behandeling is,
        // wordt elke minuut nagekeken.
        private bool _aanvraagBezig;
        /// <summary>
        /// Windows Forms timer: ticks run on the UI thread, once every 60000 ms.
        /// </summary>
        private readonly Timer _aanvraagKlok = new Timer { Interval = 60000 };

        public DashboardForm()
        {
            // A second instance in the same session ends the process here, before any settings are
            // read.
            Check_Active();
            // Gevraagd bij de start: het SendReady-aanbod van de kaart meteen activeren.
            this.Shown += (s, e) =>
            {
                // The static request is consumed once. Only the first SendReady card whose offer
                // is neither server-driven nor a mail request is activated, and through
                // BeginInvoke that runs after the Shown event has finished.
                if (!SendReadyProefBijStart)
                    return;
                SendReadyProefBijStart = false;
                foreach (var g in _groepen)
                    foreach (var t in g.Tegels)
                        if (t.Merk == "profiler" && !string.IsNullOrEmpty(t.Aanbod) && t.Aanbod != "mail" && t.Server == null)
                        {
                            BeginInvoke(new Action(() => ProefActiveren(t)));
                            return;
                        }
            };
            // The ini is selected before any setting is read. The language table is loaded from
            // the Country setting, and a failing load is ignored so the form still opens.
            FB.IniFile("");
            string land = FB.linivar("Opties", "Country", "001");
            try { FB.trinit(land); } catch { }

            // The fonts must exist before any measuring or drawing, since the layout code uses
            // them.
            _fTitel = Lettertype(10f, FontStyle.Bold);
            _fTekst = Lettertype(8.5f, FontStyle.Regular);
            _fKop = Lettertype(9f, FontStyle.Bold);
            _fGroot = Lettertype(16f, FontStyle.Bold);
            _fKlein = Lettertype(8f, FontStyle.Regular);

            // Builds the groups, the onboarding state and the banner choice before the title and
            // size are set.
            BouwTegels();

            Text = Merknaam() + "  " + FB.trkw("titdashb");
            BackColor = CFond;
            Font = _fTekst;
            // The layout uses fixed pixel constants, so Windows Forms must not rescale the form.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            // Hover changes repaint the whole client area, so double buffering avoids flicker.
            DoubleBuffered = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _chkSluiten.Text = FB.trkw("DASHB_exit");
            _chkSluiten.AutoSize = true;
            _chkSluiten.BackColor = Color.Transparent;
            _chkSluiten.ForeColor = CGrijs;
            Controls.Add(_chkSluiten);

            Load += OnLoad;
            // Shown fires once per form, so the timer handlers are attached only once.
            Shown += (s, e) => AanvraagKlokStarten();
            Paint += OnPaint;
            MouseMove += OnMouseMove;
            MouseLeave += (s, e) => WisHover();
            MouseClick += OnMouseClick;
            FormClosing += OnFormClosing;

            // Geminimaliseerd kon de maat niet worden bepaald: bij het herstellen
            // alsnog meten.
            Resize += (s, e) =>
            {
                if (_maatLater && WindowState == FormWindowState.Normal)
                {
                    ZetMaat();
                    Invalidate();
                }
            };

            // Schuiven en wielen ververst de hele kaart, ook de eerste rij.
            Scroll += (s, e) => { Invalidate(); };
            MouseWheel += (s, e) => { Invalidate(); };

            // Terug naar het venster: binnen het scherm houden en de onboarding bijwerken.
            Activated += (s, e) =>
            {
                try
                {
                    FB.form_locatie_test(this);
                }
                catch { }
                if (_onbActief)
                    HerbouwScherm();
            };
        }

        /// <summary>
        /// Lettertype met ondersteuning voor Chinees (SC) op het dashboard.
        /// Valt anders terug op Segoe UI / Microsoft Sans Serif.
        /// </summary>
        private static Font Lettertype(float grootte, FontStyle stijl)
        {
            // A Font built for a missing family quietly uses another family, so comparing
            // test.Name with the requested name shows whether a candidate is installed. The first
            // installed candidate wins, and Microsoft Sans Serif is used if building the chosen
            // font throws.
            string familie = "Segoe UI";
            try
            {
                if (FB.linivar("Opties", "Country", "001") == "086")
                {
                    foreach (string k in new[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimSun" })
                    {
                        using (var test = new Font(k, grootte, stijl))
                        {
                            if (string.Equals(test.Name, k, StringComparison.OrdinalIgnoreCase)) { familie = k; break; }
                        }
                    }
                }
            }
            catch { }
            try { return new Font(familie, grootte, stijl); }
            catch { return new Font("Microsoft Sans Serif", grootte, stijl); }
        }

        // ----------------------------------------------------------
        // Onboarding: de stappenlijst bij het gekozen doel
        // ----------------------------------------------------------

        // Bepaalt of de onboarding staat en welke stappen er bij het doel horen.
        private void OnbBepaal()
        {
            // Starting from "off" with no steps means that an early return or an exception leaves
            // the panel hidden.
            _onbActief = false;
            _onbStappen = new OnbStap[0];
            try
            {
                // Weg=1 means the panel was dismissed. It stays off until the footer link resets
                // the setting.
                if (FB.linivar("Onboarding", "Weg", "0") == "1") return;
                // Heropend: via de voet weer geopend; een afgerond doel wordt dan niet afgesloten.
                bool heropend = FB.linivar("Onboarding", "Heropend", "0") == "1";

                // Welk doel het team kiest bepaalt welke stappen er staan.
                _onbDoel = FB.linivar("Onboarding", "Doel", "");
                // “Facturen en offertes” is opgegaan in “mijn PDF's met briefpapier”:
                // wie het oude doel koos, komt in de nieuwe route uit.
                if (_onbDoel == "fact" || _onbDoel == "offr") _onbDoel = "lh";
                // De route "Versturen met akkoord" (akk) bestaat alleen als die
                // zichtbaar is; anders valt het doel terug op “versturen”.
                if (_onbDoel == "akk" && !FB.AkkoordRouteZichtbaar())
                {
                    _onbDoel = "send";
                    FB.winivar("Onboarding", "Doel", "send");
                }

                MaakStap("pdf", "DASHB_ONB_S_PDF",
                    "Maak je eerste PDF - sleep een bestand op Drag & Drop of print naar Evriza PDF",
                    "IxveNo.exe", "", true,
                    "Drag & Drop opent als een klein venster. Sleep er een bestand op, bijvoorbeeld een PDF, en je krijgt meteen een PDF terug. Printen naar de printer Evriza PDF werkt ook, vanuit elk programma. Geen bestand bij de hand? Probeer het met de voorbeeldbrief in Drag & Drop.",
                    "Het vinkje komt zodra je eerste PDF gemaakt is.",
                    "Open Drag & Drop");

                // Steps are built up front, and the goal picks a subset of them further down. The
                // texts given here are fallbacks for missing table entries.
                OnbStap naLh = MaakStap("lh", "DASHB_ONB_S_LH",
                    "Zet je eigen briefpapier in een set",
                    "RensaRio.exe", "", true,
                    "Open Briefpapiersets, pas de demoset aan of maak een nieuwe set, en zet onder Papier-lagen een PDF van je eigen briefpapier: één pagina, zoals je ontwerper of drukker hem levert. Daarna maak je met die set een PDF van een eigen document.",
                    "Het vinkje komt zodra een set je eigen briefpapier heeft.",
                    "Open Briefpapiersets");

                OnbStap naRlh = MaakStap("rlh", "DASHB_ONB_S_RLH",
                    "Bekijk hoe een PDF je briefpapier krijgt",
                    "RensaRio.exe", "", true,
                    "Een rondleiding met de demoset. Eerst laat Briefpapiersets zien hoe een set is opgebouwd. Daarna zet Drag \u0026 Drop een voorbeeldbrief zonder briefpapier op je bureaublad, sleept hem op het vak en toont de brief mét briefpapier ernaast.",
                    "Het vinkje komt zodra de voorbeeldbrief met briefpapier klaar is.",
                    "Start de rondleiding");

                OnbStap naRhs = MaakStap("rhs", "DASHB_ONB_S_RHS",
                    "Bekijk hoe je handtekening op een document komt",
                    "EvrizaSignatureTool.exe", "", true,
                    "Een rondleiding van foto tot document. De handtekeningtool maakt van een foto een handtekening met een doorzichtige achtergrond; geen foto bij de hand? Dan oefen je met de oefenfoto. Handtekeningen zet hem in de voorbeeldset, en Drag \u0026 Drop laat de voorbeeldbrief zien met je paraaf en handtekening.",
                    "Het vinkje komt zodra de voorbeeldbrief met handtekening klaar is.",
                    "Start de rondleiding");

                OnbStap naSig = MaakStap("sig", "DASHB_ONB_S_SIGN",
                    "Maak je eigen handtekening van een foto",
                    "EvrizaSignatureTool.exe", "", true,
                    "Zet je handtekening met een donkere pen op wit papier en maak er een foto van, of gebruik de webcam. De handtekeningtool maakt de achtergrond doorzichtig, zodat hij netjes op je briefpapier valt.",
                    "Het vinkje komt zodra je eigen handtekening bewaard is.",
                    "Handtekening maken");

                MaakStap("sigset", "DASHB_ONB_S_SIGSET",
                    "Bekijk de voorbeeldset: een paraaf op elke pagina, een handtekening op de laatste",
                    "BeldeTix.exe", "/voorbeeld", true,
                    "De voorbeeldset laat zien wat een handtekeningset doet: een paraaf op elke pagina en een handtekening op de laatste. Hij wordt meteen aangemaakt; je kunt hem daarna aanpassen of weggooien.",
                    "Het vinkje komt bij je eerste PDF met een handtekening erop.",
                    "Toon de voorbeeldset");

                MaakStap("fix", "DASHB_ONB_S_FIX",
                    "Orden of bewerk een PDF met PDFixer",
                    "TalbeNiaixer.exe", "", false,
                    "PDFixer bewerkt een PDF die er al is: pagina's ordenen, draaien of weghalen, tekst aanpassen en een handtekening plaatsen. Open PDFixer en open daarin een PDF.",
                    "Het vinkje komt zodra je in PDFixer een eigen PDF opent.",
                    "Open PDFixer");

                OnbStap naRsr = MaakStap("rsr", "DASHB_ONB_S_RSR",
                    "Bekijk hoe een document zijn eigen mail klaarzet",
                    "IxveNo.exe", "", true,
                    "Een rondleiding in twee programma's. Drag \u0026 Drop zet een voorbeeldbrief met een label naar je eigen adres op het mailvak; daarna staat de mail klaar, met de PDF, de aanhef en de tekst van de set. SendReady laat zien waar die tekst vandaan komt en waar je het label voor je eigen documenten vindt.",
                    "Het vinkje komt zodra de voorbeeldbrief als mail klaarstaat.",
                    "Start de rondleiding");
                OnbStap naRcf = MaakStap("rcf", "DASHB_ONB_S_RCF",
                    "Vraag jezelf om akkoord: de proefrit",
                    "Evriza_SendReady.exe", "", true,
                    "Een rondleiding in SendReady. Eerst richt je het wachtwoordportaal in, als dat nog niet gedaan is: de overeenkomst en het organisatiewachtwoord. Dan stuur je jezelf een voorbeeldbrief met een link, en geef je op je telefoon akkoord, zoals je klant dat doet. Daarna kies je of Confirm bij elk document komt of alleen als je erom vraagt.",
                    "Het vinkje komt zodra je op de proefrit hebt gereageerd.",
                    "Start de rondleiding");
                OnbStap naRconf = MaakStap("conf", "DASHB_ONB_S_CONF",
                    "Zet een wachtwoord per ontvanger - alleen de juiste ontvanger opent de PDF",
                    "Evriza_SendReady.exe", "", true,
                    "In SendReady leg je per e-mailadres een wachtwoord vast: klik op Nieuw adres... en vul adres en wachtwoord in. Zet daarna het label van dat adres in je document; de PDF gaat dan op slot met dat wachtwoord.",
                    "Het vinkje komt zodra een adres een wachtwoord heeft: zelf ingevuld, of door je ontvanger gekozen op het portaal.",
                    "Open SendReady");
                // Read once per rebuild. It selects the portal text for the password step here,
                // and the setup line in InrichtenVoorDoel.
                _onbPortaal = ObneVio.Wachtwoordportaal.Beschikbaar();
                // The {0} placeholder receives the checkbox label from SR_PORTAAL_CHK, so the
                // explanation names the checkbox in the same wording as the program.
                if (_onbPortaal)
                    naRconf.Uitleg = string.Format(
                        Tekst2("DASHB_ONB_CONF_UITLEG_PORTAAL", "Klik in SendReady op Nieuw adres..., vul het adres in en vink \"{0}\" aan. Je ontvanger kiest dan op het portaal een wachtwoord dat Evriza niet kent. De eerste keer vraagt SendReady de verwerkersovereenkomst en het organisatiewachtwoord. Zet daarna het label van het adres in je document."),
                        Tekst2("SR_PORTAAL_CHK", "Kiest zelf een wachtwoord (via het portaal)"));
                // Digitale handtekening: eerst de rondleiding zonder certificaat, dan de certificaatstap.
                OnbStap naDsig = MaakStap("dsig", "DASHB_ONB_S_DSIG",
                    "Zet je certificaat bij een briefpapierset - dan tekent elk document van die set",
                    "RensaRio.exe", "", true,
                    "Open Briefpapiersets en kies de set waarmee je ondertekende documenten maakt. Onderaan zet je het vinkje bij \"Documenten van deze set digitaal ondertekenen\" en kies je je certificaat. Daarvoor heb je een certificaat op een smartcard of USB-token nodig, met de software van de uitgever op deze pc.",
                    "Het vinkje komt bij je eerste ondertekende PDF.",
                    "Open Briefpapiersets");
                // The certificate link only appears when DASHB_ONB_DSIG_CERT_URL has a table entry
                // (see OnbLinkUrl). LaterTekst adds the defer link, which OnbUitstellen handles.
                naDsig.LinkTekst = Tekst2("DASHB_ONB_DSIG_CERT_LINK", "Hoe kom je aan een certificaat?");
                naDsig.LinkUrlKey = "DASHB_ONB_DSIG_CERT_URL";
                naDsig.LaterTekst = Tekst2("DASHB_ONB_LATER", "Nog geen certificaat? Eerst verder");
                OnbStap naRds = MaakStap("rds", "DASHB_ONB_S_RDS",
                    "Zie wat een digitale handtekening doet - zonder certificaat",
                    "RensaRio.exe", "", true,
                    "Een rondleiding in Briefpapiersets, met beelden van wat je ontvanger in een PDF-lezer ziet: een geldige handtekening, een document dat na het ondertekenen is gewijzigd, en het verschil met een handtekening als afbeelding. Aan het eind zie je waar je je certificaat instelt.",
                    "Het vinkje komt zodra je de rondleiding hebt doorlopen.",
                    "Start de rondleiding");
                // Goal to steps: sign gives rhs, sig; send gives rsr; conf gives rconf, rsr; akk
                // gives rcf, rsr; dsig gives rds, dsig, lh. The lh goal, an empty goal and any
                // unknown value give rlh, rhs, lh.
                if (_onbDoel == "sign")
                    _onbStappen = new[] { naRhs, naSig };
                else if (_onbDoel == "send")
                    _onbStappen = new[] { naRsr };
                else if (_onbDoel == "conf" || _onbDoel == "akk")
                {
                    // The same tour step gets a title about labels when it follows the password
                    // step or the trial-run step.
                    naRsr.TekstKey = "DASHB_ONB_S_RSR_LABEL";
                    naRsr.Terugval = "Het label in je eigen documenten - de rondleiding slim versturen";
                    // conf: eerst het wachtwoord per ontvanger; akk: eerst de proefrit.
                    _onbStappen = _onbDoel == "conf"
                        ? new[] { naRconf, naRsr }
                        : new[] { naRcf, naRsr };
                }
                else if (_onbDoel == "dsig")
                    _onbStappen = new[] { naRds, naDsig, naLh };
                else
                    _onbStappen = new[] { naRlh, naRhs, naLh };

                // Zonder SendReady op deze plek krijgt de wachtwoordstap uitleg waarom.
                bool sendReadyOk = false;
                // A failing licence check counts as "not allowed".
                try { sendReadyOk = SendReadyToegestaan(); } catch { }
                // At most one note is appended to the password step, checked in this order: a free
                // seat to take, all seats taken, not on the licence. Then, with SendReady allowed
                // but no portal, comes the pilot note or the no-portal note. With SendReady
                // allowed and the portal available, nothing is added.
                if (!sendReadyOk && ObneVio.EvrizaCloudLicense.SendReadyPlekTeNemen())
                    naRconf.Uitleg = naRconf.Uitleg + " " + Tekst2("DASHB_ONB_PLEK_NEMEN", "SendReady zit in je licentie, maar nog niet op deze plek. Bij het openen vraagt het of je een vrije SendReady-plek wilt nemen.");
                else if (!sendReadyOk && ObneVio.EvrizaCloudLicense.SendReadyPlekkenVol())
                    naRconf.Uitleg = naRconf.Uitleg + " " + Tekst2("DASHB_ONB_PLEK_VOL", "SendReady zit in je licentie, maar alle SendReady-plekken zijn in gebruik. Vraag de beheerder van je licentie om een plek.");
                else if (!sendReadyOk)
                    naRconf.Uitleg = naRconf.Uitleg + " " + Tekst2("DASHB_ONB_CONF_PROEF", "SendReady staat nog niet aan op je licentie. Bij het openen vraagt het eerst of je het gratis wilt proberen.");
                else if (!_onbPortaal && FB.ConfirmPilotAanbod())
                    naRconf.Uitleg = naRconf.Uitleg + " " + Tekst2("DASHB_ONB_CONF_PILOT", "Dat wachtwoord geef je zelf aan je ontvanger. Je ontvanger het laten kiezen kan met Confirm, nu een besloten pilot: aanmelden in SendReady onder Bevestigingen.");
                else if (!_onbPortaal)
                    naRconf.Uitleg = naRconf.Uitleg + " " + Tekst2("DASHB_ONB_CONF_ZONDER_PORTAAL", "Dat wachtwoord geef je zelf aan je ontvanger. Met het wachtwoordportaal kiest je ontvanger het zelf; dat zit niet op deze licentie.");
                // Licentie zonder Confirm: de proefrit krijgt uitleg waarom Confirm hier nog niet werkt.
                if (sendReadyOk && !FB.license_feature11 && !FB.ServerProefMogelijk())
                    naRcf.Uitleg = naRcf.Uitleg + " " + Tekst2("DASHB_ONB_AKK_GEEN_CONFIRM", "Confirm staat niet op je licentie. De licentiehouder kan het erbij nemen in het klantportaal, onder Uitbreiden of verlengen.");

                {
                    // Met SendReady, Word en Outlook komt de demo erbij.
                    if (sendReadyOk && _onbDoel == "send" && ProgIdAanwezig("Word.Application") && ProgIdAanwezig("Outlook.Application"))
                    {
                        // The demo step needs SendReady and both ProgIds, and for the send goal it
                        // replaces the step list.
                        OnbStap naSr = MaakStap("sr", "DASHB_ONB_S_SR",
                            "Zie SendReady in actie - open het demo-document",
                            "Evriza_SendReady.exe", "/demostart", false,
                            "De demo laat de hele weg zien: een document in Word, één klik op SendReady, en een mail in Outlook met de PDF erin - met briefpapier, handtekening en wachtwoord. Evriza vraagt eerst of het het demo-document mag klaarzetten.",
                            "Het vinkje komt zodra het demo-document klaarstaat.",
                            "Start de demo");
                        _onbStappen = new[] { naRsr, naSr };
                    }

                    // The installation step is always done and has no program or button, so
                    // OnbLichaam stops after its text. It also counts in the progress line: for
                    // example, the send goal with its tour unfinished shows 1 of 2 done.
                    OnbStap installatie = MaakStap("inst", "DASHB_ONB_S_INST",
                        "Evriza is geïnstalleerd", "", "", false,
                        "Evriza staat op deze pc, met de printer Evriza PDF erbij: daarmee maak je vanuit elk programma een PDF. De stappen hieronder laten zien wat je ermee doet.",
                        "", "");
                    installatie.Klaar = true;

                    // Alle doelstappen klaar: als alle doelen klaar zijn, weg,
                    // anders naar het volgende doel.
                    bool alleKlaar = true;
                    foreach (var st in _onbStappen)
                        if (!st.Klaar) alleKlaar = false;
                    OnbStap[] nieuw = new OnbStap[_onbStappen.Length + 1];
                    nieuw[0] = installatie;
                    Array.Copy(_onbStappen, 0, nieuw, 1, _onbStappen.Length);
                    _onbStappen = nieuw;

                    // A reopened panel keeps showing the finished goal instead of closing it.
                    if (alleKlaar && _onbDoel != "" && !heropend)
                    {
                        // Dit doel is af; eventueel het gekozen vervolg inzetten.
                        FB.winivar("Onboarding", "DoelKlaar_" + _onbDoel, "1");
                        FB.winivar("Onboarding", "Doel", "");
                        // Once every visible goal is done, Weg is set and the server is told
                        // "klaar".
                        bool allesDoelenKlaar = Array.TrueForAll(OnbDoelen(), delegate (string d) { return DoelKlaar(d); });
                        if (allesDoelenKlaar)
                        {
                            FB.winivar("Onboarding", "Weg", "1");
                            ObneVio.AanbodOphalen.Onboarding("klaar");
                        }
                        else
                        {
                            // NaDoel is cleared before use, so the recursive call below cannot
                            // pick it up again. Recursion only happens for a listed goal that is
                            // not yet done, and goes at most one level deep.
                            string na = FB.linivar("Onboarding", "NaDoel", "");
                            if (na != "")
                            {
                                FB.winivar("Onboarding", "NaDoel", "");
                                if (Array.IndexOf(OnbDoelen(), na) >= 0 && !DoelKlaar(na))
                                {
                                    FB.winivar("Onboarding", "Doel", na);
                                    OnbBepaal(); // meteen: het vakje is optioneel, doorgaan is welkom
                                    return;
                                }
                            }
                            // With no follow-up goal the panel stays visible with an empty goal,
                            // which shows the goal chooser.
                            _onbDoel = "";
                            _onbStappen = new OnbStap[0];
                            _onbOpenKort = null; // bij het gekozen vervolg opnieuw bepalen
                            _onbActief = true;   // het doelvak verschijnt; kiezen = doorgaan
                        }
                        return;
                    }
                }

                _onbActief = true;
                OnbOpenBepalen();
                // Eén keer melden dat het stappenbord getoond is.
                if (FB.linivar("Onboarding", "Gemeld", "0") != "1")
                {
                    FB.winivar("Onboarding", "Gemeld", "1");
                    ObneVio.AanbodOphalen.Onboarding("getoond");
                }
            }
            catch (Exception)
            {
                _onbActief = false; // het scherm blijft werken zonder onboarding
            }
        }

        /// <summary>
        /// The deferred step stays in the list and in the count; OnbOpenBepalen just skips it when
        /// picking the open step. Setting null forces that choice again on the rebuild.
        /// </summary>
        private void OnbUitstellen(string kort)
        {
            try { FB.winivar("Onboarding", "Later_" + kort, "1"); } catch { }
            _onbOpenKort = null;
            _onbOpenWasKlaar = false;
            HerbouwScherm();
        }

        /// <summary>Het team kiest een doel; de stappen volgen dat doel.</summary>
        private void KiesDoel(string doel)
        {
            // Clearing NaDoel drops any pending follow-up, so the newly chosen goal is not
            // replaced later.
            try
            {
                FB.winivar("Onboarding", "Doel", doel);
                FB.winivar("Onboarding", "NaDoel", "");
            }
            catch { }
            _onbOpenKort = null; // open stap bij het nieuwe doel opnieuw bepalen
            _onbOpenWasKlaar = false;
            ObneVio.AanbodOphalen.Onboarding("doel_" + doel);
            HerbouwScherm();
        }

        /// <summary>Staat deze ProgId in het register, dan is het programma geïnstalleerd.</summary>
        private static bool ProgIdAanwezig(string progId)
        {
            // Looks for the ProgId as a subkey of HKEY_CLASSES_ROOT. A missing key and a registry
            // error both give false.
            try
            {
                using (Microsoft.Win32.RegistryKey sleutel = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId))
                    return sleutel != null;
            }
            catch { return false; }
        }

        /// <summary>Welke stap open staat: de eerste die nog niet klaar of uitgesteld is,
        /// tenzij het team zelf een stap openklapte.</summary>
        private void OnbOpenBepalen()
        {
            // Worked case: steps inst (done), rhs (done) and sig (not done), with _onbOpenKort
            // null, open sig. If the user folded the row shut (empty string), nothing opens. If
            // rhs was open, was not done when opened and is now done, focus moves to sig. When
            // every step is done or deferred, the first candidate is empty and no row opens.
            string eerste = "";
            foreach (OnbStap st in _onbStappen)
                if (!st.Klaar && !OnbLater(st.Kort))
                {
                    eerste = st.Kort;
                    break;
                }
            OnbStap open = OnbStapVan(_onbOpenKort);
            // A short name that is no longer in the list, for example after a goal change, is
            // treated like null.
            if (_onbOpenKort == null || (_onbOpenKort != "" && open == null))
                _onbOpenKort = eerste;
            else if (open != null && open.Klaar && !_onbOpenWasKlaar)
                _onbOpenKort = eerste;
            open = OnbStapVan(_onbOpenKort);
            // Recorded after the choice, so the next pass can tell a step that just finished from
            // one that was opened while already done.
            _onbOpenWasKlaar = open != null && open.Klaar;
        }

        private static bool OnbLater(string kort)
        {
            // Later_<kort>=1 marks a deferred step. A read error counts as not deferred.
            try { return FB.linivar("Onboarding", "Later_" + kort, "") == "1"; }
            catch { return false; }
        }

        private OnbStap OnbStapVan(string kort)
        {
            if (string.IsNullOrEmpty(kort))
                return null;
            foreach (OnbStap st in _onbStappen)
                if (st.Kort == kort)
                    return st;
            return null;
        }

        /// <summary>Melding over niet passende tekst alleen als tracing aanstaat.</summary>
        private static bool ToonPasNietMelding()
        {
            // The overflow count only replaces the licence line in the footer when Loging/Trace
            // equals 1.
            try { return FB.linivar("Loging", "Trace", "0") == "1"; }
            catch { return false; }
        }

        /// <summary>Zonder doel alleen de keuzevlaggen; met doel de stappenlijst erbij.</summary>
        private int OnbHoogte(System.Drawing.Graphics g)
        {
            // This must add up the same offsets that TekenOnboarding draws. Chooser: 58 + rows ×
            // 30 + GAP, so two chip rows give 58 + 60 + 10 = 128. With a goal: 38 + steps ×
            // ONB_RIJ + open body + 4, plus LINK_H for a promise line and 18 when the setup text
            // needs its own line. For example, two steps, a 100 px body and a promise give 38 + 44
            // + 100 + 4 + 20 = 206.
            if (_onbDoel == "")
                return 58 + OnbKeuzeRijen(g) * 30 + GAP;
            int lich = 0;
            OnbStap st0 = OnbStapVan(_onbOpenKort);
            if (st0 != null) lich = OnbLichaam(g, st0, 0, false);
            return 38 + _onbStappen.Length * ONB_RIJ + lich + 4 + (BelofteVoorDoel() != "" ? LINK_H : 0) + (InrichtenApart(g) ? 18 : 0);
        }

        /// <summary>De doelen; zonder akkoord-route valt "akk" weg.</summary>
        private static string[] OnbDoelen()
        {
            // When the approval route is hidden, its goal is filtered out of the chips, the click
            // mapping and the all-goals-done check.
            if (!FB.AkkoordRouteZichtbaar())
                return Array.FindAll(ONB_DOELEN, delegate (string d) { return d != "akk"; });
            return ONB_DOELEN;
        }

        /// <summary>Is dit doel al afgerond?</summary>
        private static bool DoelKlaar(string doel)
        {
            try { return FB.linivar("Onboarding", "DoelKlaar_" + doel, "") == "1"; }
            catch { return false; }
        }


        /// <summary>Keuzes in de lijst: met een vinkje als dat doel al klaar is.</summary>
        private static string[] OnbKeuzes()
        {
            // Labels are taken by position in the full ONB_DOELEN, so hiding "akk" does not shift
            // them. Finished goals get a check-mark prefix, which also widens their chip.
            string[] t = OnbKeuzeTeksten();
            string[] d = OnbDoelen();
            string[] nr = new string[d.Length];
            for (int i = 0; i < d.Length; i++)
            {
                nr[i] = t[Array.IndexOf(ONB_DOELEN, d[i])];
                if (DoelKlaar(d[i])) nr[i] = "✓ " + nr[i];
            }
            return nr;
        }

        // Opschriften van de doelen, in de volgorde van ONB_DOELEN.
        private static string[] OnbKeuzeTeksten()
        {
            // The order must match ONB_DOELEN, because OnbKeuzes and TekenOnboarding index this
            // array with positions from it.
            return new[]
            {
                Tekst2("DASHB_ONB_ROUTE_LH",   "Mijn PDF's met briefpapier"),
                Tekst2("DASHB_ONB_DOEL3",      "Handtekening op mijn documenten"),
                Tekst2("DASHB_ONB_DOEL5",      "Digitaal ondertekenen (certificaat)"),
                Tekst2("DASHB_ONB_ROUTE_SEND", "Slim versturen"),
                Tekst2("DASHB_ONB_ROUTE_CONF", "Vertrouwelijk versturen"),
                Tekst2("DASHB_ONB_ROUTE_AKK",  "Versturen met akkoord")
            };
        }

        /// <summary>
        /// Mirrors the chip wrapping in TekenOnboarding. x0 = 38 is MARGE + 16, the panel's inner
        /// left edge, and x1 is the panel's right edge minus 16. A chip wraps only when it is not
        /// the first on its row and would cross x1.
        /// </summary>
        private int OnbKeuzeRijen(Graphics g)
        {
            // hoeveel rijen de keuzeknoppen nodig hebben
            int x0 = 38;
            int x1 = MARGE + OnbBreedte() - 16;
            int x = x0, rijen = 1;
            foreach (string k in OnbKeuzes())
            {
                int w = TextRenderer.MeasureText(g, k, _fTekst).Width + KNOP_H;
                if (x > x0 && x + w > x1) { x = x0; rijen++; }
                x += w + GAP;
            }
            return rijen;
        }

        /// <summary>
        /// 1028 plus MARGE on both sides is the 1072 px client width from ZetMaat, so the panel
        /// spans the three card columns; Rondleiding uses the same width.
        /// </summary>
        private static int OnbBreedte()
        {
            return 1028;
        }

        /// <summary>Het uitklapblok bij een stap: de hoogte altijd, het tekenen alleen als teken.</summary>
        private int OnbLichaam(System.Drawing.Graphics g, OnbStap st, int y, bool teken)
        {
            // One code path both measures (teken false) and draws (teken true). OnbHoogte and the
            // row highlight rely on the measured height matching the drawn one.
            int xL = MARGE + ONB_INSPRING;
            // Text width: 1028 − 42 − 26 = 960 px.
            int bl = OnbBreedte() - ONB_INSPRING - KNOP_H; // het vinkje rechts blijft vrij
            int h = 0;
            int ht = TextRenderer.MeasureText(g, st.Uitleg, _fTekst, new Size(bl, 1000),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            if (teken)
                TextRenderer.DrawText(g, st.Uitleg, _fTekst, new Rectangle(xL, y + h, bl, ht), CInkt,
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // Past de klaartekst naast de knop en de links, dan komt hij op de knoprij.
            int uitX = OnbLinkUrl(st) != "" ? TextRenderer.MeasureText(g, st.LinkTekst, _fKlein).Width + 16 : 0;
            if (st.LaterTekst != "")
                uitX += TextRenderer.MeasureText(g, st.LaterTekst, _fKlein).Width + 16;
            // The done text goes on the button row only when the button, the reserved link widths,
            // 16 px and the single-line done text fit in 960 px. Otherwise it wraps below the
            // explanation.
            bool opknoprij = st.Knop != ""
                && st.KlaarTekst != ""
                && TourKnopBreedte(g, st.Knop) + uitX + 16
                   + TextRenderer.MeasureText(g, st.KlaarTekst, _fKlein, new Size(5000, 100),
                         TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                   <= bl;
            // Adds 7 px before the button row, or 5 px before a wrapped done text.
            h += ht + (opknoprij ? 7 : 5);
            if (st.KlaarTekst != "" && !opknoprij)
            {
                int hk = TextRenderer.MeasureText(g, st.KlaarTekst, _fKlein, new Size(bl, 1000),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
                if (teken)
                    TextRenderer.DrawText(g, st.KlaarTekst, _fKlein, new Rectangle(xL, y + h, bl, hk), CGrijs,
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                h += hk + 7;
            }
            // No button, as for the installation step: only a small bottom margin follows.
            if (st.Knop == "")
                return h + 6;
            if (teken)
            {
                st.KnopVak = TourKnop(g, st.Knop, xL, y + h, true, _onbKnopHover == st.Kort);
                // The link and defer areas are cleared before drawing, so links that are not drawn
                // stop taking clicks.
                st.LinkVak = st.LaterVak = Rectangle.Empty;
                if (opknoprij)
                {
                    // The done text starts after the reserved link widths, so it follows the links
                    // drawn below.
                    int takX = st.KnopVak.Right + uitX + 16;
                    TextRenderer.DrawText(g, st.KlaarTekst, _fKlein,
                        new Rectangle(takX, st.KnopVak.Y, xL + bl - takX, st.KnopVak.Height), CGrijs,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                if (OnbLinkUrl(st) != "")
                {
                    Size sz = TextRenderer.MeasureText(g, st.LinkTekst, _fKlein);
                    st.LinkVak = new Rectangle(st.KnopVak.Right + 16, y + h + (st.KnopVak.Height - sz.Height) / 2, sz.Width, sz.Height);
                    using (Font f = new Font(_fKlein, _onbLinkHover == st.Kort ? FontStyle.Underline : FontStyle.Regular))
                        TextRenderer.DrawText(g, st.LinkTekst, f, st.LinkVak, CAccent,
                            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                }
                if (st.LaterTekst != "")
                {
                    Size sz = TextRenderer.MeasureText(g, st.LaterTekst, _fKlein);
                    // The defer link follows the help link when there is one, and the button
                    // otherwise.
                    int lx = (st.LinkVak.IsEmpty ? st.KnopVak.Right : st.LinkVak.Right) + 16;
                    st.LaterVak = new Rectangle(lx, y + h + (st.KnopVak.Height - sz.Height) / 2, sz.Width, sz.Height);
                    using (Font f = new Font(_fKlein, _onbLinkHover == "later:" + st.Kort ? FontStyle.Underline : FontStyle.Regular))
                        TextRenderer.DrawText(g, st.LaterTekst, f, st.LaterVak, CAccent,
                            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                }
            }
            // Reserves the button row, 26 px plus an 8 px margin, whether or not drawing.
            h += 26 + 8;
            return h;
        }

        private static string OnbLinkUrl(OnbStap st)
        {
            // Tekst returns the key itself when the table has no entry, so a value equal to the
            // key means no link. A missing key or label also gives no link.
            if (string.IsNullOrEmpty(st.LinkUrlKey) || string.IsNullOrEmpty(st.LinkTekst))
                return "";
            string url = Tekst(st.LinkUrlKey);
            return url != st.LinkUrlKey ? url.Trim() : "";
        }

        /// <summary>De belofte bij het gekozen doel.</summary>
        private string BelofteVoorDoel()
        {
            // Empty for no goal or an unknown goal, and OnbHoogte then adds no promise line.
            switch (_onbDoel)
            {
                case "send": return Tekst2("DASHB_ONB_BEL_SEND", "Verzenden zonder fouten: adres, bijlage en begeleidende tekst komen uit het document zelf.");
                case "akk":  return Tekst2("DASHB_ONB_BEL_AKK", "Je klant reageert met een klik op een link; de reactie zie je in SendReady.");
                case "conf": return Tekst2("DASHB_ONB_BEL_CONF", "Gewoon e-mail, zonder inlog - maar alleen de juiste ontvanger opent de PDF.");
                case "sign": return Tekst2("DASHB_ONB_BEL_SIGN", "Je handtekening en briefpapier komen automatisch op de juiste plek.");
                case "dsig": return Tekst2("DASHB_ONB_BEL_DSIG", "Elk document gaat ondertekend en van een tijdstempel voorzien de deur uit - jaren later nog controleerbaar.");
                case "lh":   return Tekst2("DASHB_ONB_BEL_LH", "Facturen, offertes en brieven: elke PDF krijgt vanzelf je briefpapier, met voorblad of voorwaarden waar je dat wilt.");
                default:     return "";
            }
        }

        /// <summary>Wat er voor het doel in te richten is; "" zonder SendReady of bij andere doelen.</summary>
        private string InrichtenVoorDoel()
        {
            // Shares the cached licence answer. Without SendReady, no goal gets a setup line.
            if (_sendReady == null)
                _sendReady = SendReadyToegestaan();
            if (!_sendReady.GetValueOrDefault()) return "";  // geen SendReady-aanbieding
            switch (_onbDoel)
            {
                case "send": return Tekst2("DASHB_ONB_INR_SEND", "Inrichten: niets, het werkt meteen.");
                case "conf":
                    // With the portal, conf leaves the switch and reaches the portal setup text
                    // after it.
                    if (_onbPortaal) break;                   // portaal-tekst hieronder
                    return Tekst2("DASHB_ONB_INR_VAST", "Inrichten: niets, een vast wachtwoord per adres werkt meteen.");
                case "akk": return Tekst2("DASHB_ONB_INR_AKK", "Eenmalig inrichten: het wachtwoordportaal en Confirm.");
                default: return "";
            }
            return Tekst2("DASHB_ONB_INR_PORTAAL", "Eenmalig inrichten: het wachtwoordportaal.");
        }

        /// <summary>Past de belofte en de inrichting niet samen op een regel? Dan staat de inrichting eronder.</summary>
        private bool InrichtenApart(System.Drawing.Graphics g)
        {
            // True when there is setup text and either there is no promise, or the promise,
            // separator and setup text together exceed 1028 − 32 = 996 px.
            string inr = InrichtenVoorDoel();
            if (inr == "") return false;
            string rijb = BelofteVoorDoel();
            if (rijb == "") return true;
            return TextRenderer.MeasureText(g, rijb + INRICHTEN_SCHEIDING + inr, _fKlein,
                new System.Drawing.Size(5000, 100), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width
                > OnbBreedte() - 32;
        }

        // ----------------------------------------------------------
        // Dashboard-tegels
        // ----------------------------------------------------------

        private void BouwTegels()
        {
            // The onboarding state is recalculated first, so each rebuild reflects the current ini
            // settings and step progress.
            OnbBepaal();
            Groep maak = new Groep { KopKey = "DASHB_GRP_MAKEN" };
            maak.Tegels.Add(new Tegel { Merk = "drop", TitelKey = "TITDENDROP", TekstKey = "DASHB_S_DRAGNDROP", Exe = "IxveNo.exe" });
            maak.Tegels.Add(new Tegel { Merk = "printer", TitelKey = "TITPRINTDRV", TekstKey = "DASHB_S_PRINTER", Exe = "" });
            // The ribbon card appears when either ProgId is registered.
            if (ProgIdAanwezig("Word.Application") || ProgIdAanwezig("Excel.Application"))
                maak.Tegels.Add(new Tegel { Merk = "lint", TitelKey = "TITRIBBON", TekstKey = "DASHB_S_RIBBON", Exe = "" });

            Groep events = new Groep { KopKey = "DASHB_GRP_BEWERKEN" };
            events.Tegels.Add(new Tegel { Merk = "fixer", TitelKey = "TITPDFIXER", TekstKey = "DASHB_S_PDFIXER", NootKey = "DASHB_VERVANGT", Exe = "TalbeNiaixer.exe" });
            events.Tegels.Add(new Tegel { Merk = "merge", TitelKey = "TITMERGE", TekstKey = "DASHB_S_MERGER", Exe = "PelriBex.exe" });
            events.Tegels.Add(new Tegel { Merk = "split", TitelKey = "TITSPLITER", TekstKey = "DASHB_S_SPLITTER", Exe = "TeltaNor.exe" });

            Groep maatwerk = new Groep { KopKey = "DASHB_GRP_HANDTEKENING" };
            maatwerk.Tegels.Add(new Tegel { Merk = "camera", TitelKey = "TITCRSIGNS", TekstKey = "DASHB_S_CREATESIGN", Exe = "EvrizaSignatureTool.exe" });
            maatwerk.Tegels.Add(new Tegel { Merk = "pen", TitelKey = "TITADSIGNS", TekstKey = "DASHB_S_ADDSIGN", Exe = "BeldeTix.exe" });

            Groep beheer = new Groep { KopKey = "DASHB_GRP_BEHEER" };
            // SendReady actief: de kaart opent SendReady, met de resterende proefdagen.
            if (_sendReady == null)
                _sendReady = SendReadyToegestaan();
            // The cached answer is reused across rebuilds until a licence change sets it back to
            // null.
            if (_sendReady.GetValueOrDefault())
            {
                int proefDagen = 0;
                // A failure counts as zero trial days, which leaves the note empty.
                try { proefDagen = FB.SendReadyProefDagenOver(); } catch { }
                string proefNoot = proefDagen > 0
                    ? string.Format(Tekst2("DASHB_SR_DAGEN", "Proefperiode: nog {0} dagen"), proefDagen)
                    : "";
                // A manual URL in the table takes over the info link and gets its own label;
                // otherwise the general info URL is used.
                string handleiding = UrlUitTabel("SR_HANDLEIDING_URL");
                beheer.Tegels.Add(new Tegel { Merk = "profiler", TitelKey = "TITSENDREADY", TekstKey = "DASHB_S_SENDREADY", Noot = proefNoot, Exe = "Evriza_SendReady.exe",
                    InfoUrl = handleiding != "" ? handleiding : SendReadyInfoUrl(), InfoTekst = handleiding != "" ? Tekst2("SR_HANDLEIDING_LINK", "Handleiding...") : null,
                    VideoUrl = SendReadyVideoUrl() });
            }
            else
            {
                // SendReady niet actief: een kaart met het aanbod, of met de reden.
                string aanbod = "";
                // The offer code decides the button label and action. An empty code means no
                // offer, and the card shows a reason note instead.
                try { aanbod = ObneVio.FB.SendReadyAanbod(); } catch { }
                if (aanbod != "")
                    beheer.Tegels.Add(new Tegel { Merk = "profiler", TitelKey = "TITSENDREADY", TekstKey = "DASHB_S_SENDREADY", Exe = "", Aanbod = aanbod,
                        InfoUrl = SendReadyInfoUrl(), VideoUrl = SendReadyVideoUrl() });
                else
                    beheer.Tegels.Add(new Tegel { Merk = "profiler", TitelKey = "TITSENDREADY", TekstKey = "DASHB_S_SENDREADY", Exe = "",
                        Noot = ObneVio.EvrizaCloudLicense.SendReadyPlekkenVol()
                            ? Tekst2("DASHB_SR_PLEK_VOL", "Zit in je licentie; alle SendReady-plekken zijn in gebruik. Vraag de beheerder om een plek.")
                            : Tekst2("DASHB_SR_NIETACTIEF", "Apart product - niet actief op deze installatie"),
                        InfoUrl = SendReadyInfoUrl(), VideoUrl = SendReadyVideoUrl() });
            }
            // The letterhead status becomes the card note. A failure leaves it empty, so no note
            // block is reserved.
            string briefTeks = "";
            try { briefTeks = BriefpapierBron.KorteStatus(); } catch { }
            beheer.Tegels.Add(new Tegel { Merk = "sets", TitelKey = "titletterhead", TekstKey = "DASHB_S_LETTERHEAD",
                Exe = "RensaRio.exe", Noot = briefTeks });
            beheer.Tegels.Add(new Tegel { Merk = "setup", TitelKey = "TITSTARTSETUP", TekstKey = "DASHB_S_SETUP", Exe = "Evriza_Setup.exe" });

            // Four groups of 2–3, 3, 2 and 3 cards, so each group lays out in a single row of KOL.
            _groepen.Add(maak);
            _groepen.Add(events);
            _groepen.Add(maatwerk);
            _groepen.Add(beheer);
            // The banner choice is reset on every rebuild and decided again below.
            _bannerServer = null;
            _bannerMail = false;
            // Eerst kijken of de server iets te bieden heeft; anders het oude mailvak.
            AanbodInfo huidig = null;
            // A dismissed or answered banner (_aanbodAf) blocks both the server offer and the mail
            // request.
            try { if (!_aanbodAf) huidig = AanbodOphalen.Huidig(); } catch { }
            // Op de achtergrond vernieuwen; daarna de licentieregel nalezen.
            try { AanbodOphalen.VernieuwStil(LicentieNaRonde); } catch { }
            if (huidig != null)
            {
                _bannerServer = huidig;
                // The "shown" event goes out once per process, even though rebuilds happen often.
                if (!_aanbodGeteld)
                {
                    _aanbodGeteld = true;
                    try { AanbodOphalen.Gebeurtenis(huidig.Id, "getoond"); } catch { }
                }
            }
            else
            {
                bool tonen = false;
                try { tonen = !_aanbodAf && Aanbod.MoetVragen(); } catch { }
                if (tonen)
                {
                    _bannerMail = true;
                    if (!_aanbodGeteld)
                    {
                        _aanbodGeteld = true;
                        try { Aanbod.Getoond(); } catch { }
                    }
                }
            }
        }

        /// <summary>Staat er een licentie van de vorige versie, dan vragen of er gekeken mag worden
        /// naar een nieuwe licentiesleutel, en die dan ophalen.</summary>
        private void OvernameVragen()
        {
            // Consent setting: "1" means the user already agreed, so the search runs without
            // asking unless the stored status says nothing was found. A stored date means "later"
            // and stays silent for seven days: a date three days ago returns here, one eight days
            // ago asks again. Any other value asks.
            try
            {
                if (!EvrizaCloudLicense.OudeLicentieAanwezig())
                    return;
                string toestemming = EvrizaCloudLicense.OvernameToestemming();
                bool opDashboard = false;
                if (toestemming == "1")
                {
                    string stand = EvrizaCloudLicense.OvernameStand();
                    if (stand.Contains("niet gevonden") || stand.Contains("geen sleutel"))
                        return; // er is niets op te halen
                    opDashboard = true;
                }
                DateTime weergave;
                if (toestemming.Length > 0 && toestemming != "1" && DateTime.TryParse(toestemming,
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out weergave)
                    && (DateTime.Now - weergave).TotalDays < 7)
                    return; // "meer later" — gaat na zeven dagen vanzelf weer door
                if (toestemming != "1")
                {
                    string vraag = Tekst2("DASHB_OVERNAME_VRAAG",
                        "Op deze computer staat een licentie van de vorige versie van Evriza. Of die nog geldig is, kan deze versie niet controleren, maar we kunnen wel kijken of er een nieuwe licentiesleutel voor u klaarstaat.\n\nWilt u dat nu doen?");
                    if (MessageBox.Show(this, vraag, Merknaam(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        EvrizaCloudLicense.ZetOvernameToestemming(false);
                        return;
                    }
                    EvrizaCloudLicense.ZetOvernameToestemming(true);
                }
                // Wait cursor during the call; finally restores it, even on an exception.
                Cursor = Cursors.WaitCursor;
                bool geslaagd;
                try { geslaagd = Overname.Uitvoeren(this, Merknaam(), opDashboard); }
                finally { Cursor = Cursors.Default; }
                if (geslaagd)
                {
                    // After a takeover the licence may differ, so the cache is dropped and the
                    // cards are rebuilt.
                    _sendReady = null;
                    _groepen.Clear();
                    BouwTegels();
                    Invalidate();
                }
            }
            catch { }
        }

        /// <summary>Link naar de SendReady-informatie uit de teksttabel
        /// (SENDREADY_URL); zonder geldige URL geen link.</summary>
        private static string SendReadyInfoUrl()
        {
            return UrlUitTabel("SENDREADY_URL");
        }

        /// <summary>Link naar het demofilmpje; uit dezelfde tabel als SENDREADY_URL.</summary>
        private static string SendReadyVideoUrl()
        {
            return UrlUitTabel("SENDREADY_VIDEO_URL");
        }

        private static string UrlUitTabel(string sleutel)
        {
            try
            {
                // Only values starting with http count, so entries such as "*" give no link.
                string waarde = (FB.trkw(sleutel) ?? "").Trim();
                return waarde.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? waarde : "";
            }
            catch { return ""; }
        }

        /// <summary>Productnaam boven het scherm, met SendReady erbij als die in deze licentie zit.</summary>
        private static string Merknaam()
        {
            // Static, so the constructor can use it for the window title; the first call fills the
            // shared cache.
            if (_sendReady == null)
                _sendReady = SendReadyToegestaan();
            string merk = FB.trkw(_sendReady.GetValueOrDefault() ? "TITFSENDREADY" : "TITFPDF");
            // An empty table entry falls back to a fixed name that depends on SendReady.
            if (merk == null || merk.Trim().Length == 0) merk = _sendReady.GetValueOrDefault() ? "Evriza PDF SendReady & Tools" : "Evriza";
            // In de tabel staat "&&" om een toetsencombinatie in een knop te laten staan;
            // hier is het gewoon de productnaam.
            return merk.Replace("&&", "&");
        }

        private static bool SendReadyToegestaan()
        {
            try
            {
                // Reloads the licence info before reading feature8, so the answer reflects the
                // current licence. Any exception means not allowed.
                FB.Get_license_info();
                return ObneVio.FB.license_feature8;
            }
            catch
            {
                return false;
            }
        }

        private void OnLoad(object zender, EventArgs e)
        {
            // Each reporting call has its own try, so one failure does not skip the others.
            try { FB.Program_version_date("Version_DashBoard", AsmDatum()); } catch { }
            try { FB.Program_use_count("Version_DashBoard"); } catch { }
            try { FB.Run_postinstall_check(); } catch { }
            try { Vervalmelding.MeldStil(); } catch { }
            try { Gebruikmelding.MeldStil(); } catch { }
            // The default is checked: without a stored value, the dashboard closes after starting
            // a program.
            _chkSluiten.Checked = FB.linivar("DashBoard", "Exit", "1") == "1";

            try
            {
                // Posted, so the takeover question appears after loading has finished, with the
                // form able to own the message box.
                BeginInvoke(new Action(OvernameVragen));
            }
            catch { }

            // Versie uit de ini
            string cur = FB.linivar("Version", "Current", "");
            string nxt = FB.linivar("Version", "Next", "");
            // The displayed current version is pinned to the built-in one. It replaces a blank or
            // dash-only value, and also any value that VergelijkVersies does not report as equal.
            if (string.IsNullOrEmpty(cur) || cur.Trim(new char[] { '-' }).Length == 0)
                cur = "3.0.104";
            if (FB.VergelijkVersies("3.0.104", cur) != 0)
                cur = "3.0.104";
            // A dash-only next version counts as none. A next version is only shown when it
            // compares greater than the current one.
            if (nxt.Trim(new char[] { '-' }).Length == 0)
                nxt = "";

            _versie = FB.trkw("lacurvers") + " " + cur;
            if (!string.IsNullOrEmpty(nxt) && FB.VergelijkVersies(nxt, cur) > 0)
                _versie += "   ·   " + FB.trkw("lanewvers") + " " + nxt;

            LicentieBijwerken();
            try { FB.form_locatie_get(this, "DashBoard"); } catch { }
            ZetMaat();   // na de plek: de bewaarde maat niet over de maat van de inhoud heen
        }

        /// <summary>
        /// Schermmaat bij het opbouwen. Past alles in de werkruimte, dan krijgt het
        /// scherm precies die maat. Past het niet, dan eerst zonder kopjes, en past
        /// het dan nog niet, dan schuift het scherm.
        /// </summary>
        private void ZetMaat()
        {
            // Geminimaliseerd: meten bij het herstellen.
            if (WindowState == FormWindowState.Minimized)
            {
                _maatLater = true;
                return;
            }
            _maatLater = false;
            // Client width: 22 + 3 × (336 + 10) − 10 + 22 = 1072.
            int w = MARGE + KOL * (KB + 10) - 10 + MARGE;

            // Fallback height, used if the screen cannot be queried.
            int beschikbaar = 900;
            try
            {
                // Room for the client area: working-area height minus the window frame and
                // caption, less 8 px. For example, 1040 − 39 − 8 = 993.
                beschikbaar = (_proefWerkhoogte > 0 ? _proefWerkhoogte
                    : Screen.FromControl(this).WorkingArea.Height)
                    - (this.Height - ClientSize.Height) - 8;
            }
            catch { }
            // A 1×1 bitmap gives a Graphics for measuring text without painting on the form.
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                _zonderKoppen = false;
                // Measure only: Indeling with teken false, plus the footer and 12 px (6 px in
                // compact mode).
                _inhoudHoogte = Indeling(g, false) + VOET_H + 12;
                if (_inhoudHoogte > beschikbaar)
                {
                    // nog niet passend: de kopjes uit, dan pas schuiven
                    _zonderKoppen = true;
                    _inhoudHoogte = Indeling(g, false) + VOET_H + 6;
                }
            }
            if (_inhoudHoogte > beschikbaar)
            {
                // Too tall even without headings. The client gets the available height and is
                // widened by the scrollbar so the cards keep their width; scrolling covers the
                // rest.
                AutoScroll = true;
                AutoScrollMinSize = new Size(0, _inhoudHoogte);
                ClientSize = new Size(w + SystemInformation.VerticalScrollBarWidth, beschikbaar);
            }
            else
            {
                AutoScroll = false;
                AutoScrollMinSize = Size.Empty;
                ClientSize = new Size(w, _inhoudHoogte);
                // Applied a second time when the width did not come out as requested.
                if (ClientSize.Width != w)
                    ClientSize = new Size(w, _inhoudHoogte);
            }
            // The checkbox is a real control inside the scrolled area, so its position includes
            // the current scroll offset to keep it in the footer.
            _chkSluiten.Location = new Point(22, _inhoudHoogte - VOET_H + 1 + AutoScrollPosition.Y);
        }

        /// <summary>Bouwdatum van deze module, uit het build- en revisienummer van de versie.</summary>
        private static string AsmDatum()
        {
            // Uses the automatic versioning convention: Build counts days since a fixed base date,
            // and Revision counts two-second units since midnight. Build 100 with Revision 3600
            // gives the base date plus 100 days, at 02:00:00.
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            DateTime d = new DateTime(2000, 1, 1);
            d = d.AddDays(v.Build);
            d = d.AddSeconds(v.Revision * 2);
            return d.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>Licentieregel opnieuw nalezen na een achtergrondronde; bij verschil het scherm opnieuw opbouwen.</summary>
        private void LicentieNaRonde()
        {
            try
            {
                // Called back from the background refresh. A disposed form, or one without a
                // handle, cannot take BeginInvoke.
                if (IsDisposed || !IsHandleCreated)
                    return;
                BeginInvoke(new Action(delegate
                {
                    try
                    {
                        FB.Get_license_info();
                        // Both texts are joined with a newline so a change in either one is
                        // noticed; the screen is only rebuilt when something changed.
                        string oud = _licentie + "\n" + _proefVerlopen;
                        LicentieBijwerken();
                        if (_licentie + "\n" + _proefVerlopen == oud)
                            return;
                        HerbouwScherm();
                    }
                    catch { }
                }));
            }
            catch { }
        }

        private void LicentieBijwerken()
        {
            // Refreshes both footer texts together from the licence info that is currently loaded.
            _licentie = LicentieTekst();
            _proefVerlopen = ProefVerlopenTekst();
        }

        /// <summary>
        /// Elke minuut nakijken of een licentieaanvraag bij de beheerder is afgehandeld.
        /// </summary>
        private void AanvraagKlokStarten()
        {
            // Called from Shown: one check right away, then one per tick. The timer stops when the
            // form closes.
            _aanvraagKlok.Tick += (a, c) => AanvraagNakijken();
            FormClosed += (a, c) => _aanvraagKlok.Stop();
            _aanvraagKlok.Start();
            AanvraagNakijken();
        }

        /// <summary>
        /// Ligt er een aanvraag bij de beheerder, dan op de achtergrond de uitkomst nakijken.
        /// </summary>
        private void AanvraagNakijken()
        {
            // _aanvraagBezig keeps a second check from starting while one is running. It is
            // cleared on the UI thread when the result arrives.
            if (_aanvraagBezig) return;
            try
            {
                // Only a waiting request is checked; any other state, or an error reading it, does
                // nothing.
                if (EvrizaCloudLicense.AanvraagStand() != EvrizaCloudLicense.Aanvraagstand.Wacht)
                    return;
            }
            catch { return; }
            _aanvraagBezig = true;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // Defaults to Wacht, so a failing check changes nothing on screen.
                EvrizaCloudLicense.Aanvraagstand stand = EvrizaCloudLicense.Aanvraagstand.Wacht;
                try { stand = EvrizaCloudLicense.AanvraagNakijken(false); }
                catch { }
                try
                {
                    // The result is handled on the UI thread. If the form is gone, BeginInvoke
                    // throws and the exception is ignored.
                    BeginInvoke(new Action(delegate
                    {
                        _aanvraagBezig = false;
                        AanvraagUitkomst(stand);
                    }));
                }
                catch { }
            });
        }

        private void AanvraagUitkomst(EvrizaCloudLicense.Aanvraagstand stand)
        {
            // Still waiting: nothing to do. Any other outcome reloads the licence and rebuilds the
            // screen, with a message only for approval.
            if (stand == EvrizaCloudLicense.Aanvraagstand.Wacht) return;
            try { FB.Get_license_info(); }
            catch { }
            LicentieBijwerken();
            HerbouwScherm();
            if (stand == EvrizaCloudLicense.Aanvraagstand.Goedgekeurd)
                MessageBox.Show(this,
                    Tekst2("LIC_AANVRAAG_ACTIEF", "Goedgekeurd door uw beheerder: de licentie is actief."),
                    Merknaam(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static string ProefVerlopenTekst()
        {
            try
            {
                // No expiry text for licence types 1 and 2, for an active cloud licence, or for a
                // trial with days left. A "*" table entry also counts as no text.
                string type = FB.Linivar_hash("LicProc", "License_Type", "0", "License_type");
                if (type == "1" || type == "2" || EvrizaCloudLicense.IsActive()) return "";

                // Gratis proef loopt nog
                if (EvrizaDemo.DaysLeft() > 0) return "";

                string meld = FB.trkw("licevalexp");
                return meld == "*" ? "" : meld.Trim();
            }
            catch { return ""; }
        }

        private static string LicentieTekst()
        {
            try
            {
                // Line shape: licence end date, then licence type. Types 1 and 2 get the cloud
                // user text instead of the demo label.
                string type = FB.Linivar_hash("LicProc", "License_Type", "0", "License_type");
                string soort = FB.trkw("Demovers");
                if (type == "1" || type == "2")
                    soort = EvrizaCloudLicense.GebruikersTekst();
                string geldigTot = FB.Linivar_hash("LicProc", "license_valid_until", "", "Licensevaliduntil");
                // Without a stored end date, and outside types 1 and 2, the trial end date is
                // shown in day-month-year form.
                if (geldigTot == "" && type != "1" && type != "2")
                {
                    // Geen einddatum in de ini: de einddatum van de proef.
                    DateTime? demo = EvrizaDemo.ProefEinde();
                    if (demo.HasValue)
                        geldigTot = demo.Value.ToString("dd-MM-yyyy");
                }

                string regel = FB.trkw("tablicentie") + " " + FB.trkw("licenddate").ToLower() + " " + geldigTot
                    + "   ·   " + FB.trkw("cllictype") + " " + soort;

                // Zonder actieve licentie: de lopende aanvraag tonen, of verwijzen
                // naar het invoeren van de oude sleutel.
                try
                {
                    // Without an active cloud licence, a waiting request with an address is shown,
                    // with {adres} replaced. Otherwise the line gets a hint to enter the old key.
                    if (!ObneVio.EvrizaCloudLicense.IsActive())
                    {
                        string adres = ObneVio.EvrizaCloudLicense.AanvraagAdres();
                        if (adres != "" && ObneVio.EvrizaCloudLicense.AanvraagStand()
                            == ObneVio.EvrizaCloudLicense.Aanvraagstand.Wacht)
                            regel += "   ·   "
                                + Tekst2("DASHB_AANVRAAG_LOOPT",
                                    "Licentie aangevraagd bij {adres}: wacht op goedkeuring")
                                      .Replace("{adres}", adres);
                        else
                            regel += "   ·   "
                                + Tekst2("DASHB_OUDESLEUTEL",
                                    "Licentie van een vorige versie? Voer uw oude sleutel in bij Setup, tabblad Licentie");
                    }
                }
                catch (Exception)
                {
                    // geen verwijzing, regel blijft geldig
                }
                return regel;
            }
            catch { return ""; }
        }

        private static void Check_Active()
        {
            // Skipped under a debugger. Counts processes with this process's name in the same
            // session, itself included, so a count above one means another instance is already
            // running and this one exits.
            if (System.Diagnostics.Debugger.IsAttached)
                return;
            Process huidig = Process.GetCurrentProcess();
            Process[] alle = Process.GetProcessesByName(huidig.ProcessName);
            int sessie = 0;
            foreach (Process p in alle)
            {
                if (p.SessionId == huidig.SessionId)
                    sessie++;
            }
            if (sessie > 1)
                Environment.Exit(111);
        }

        // ----------------------------------------------------------
        // Tekenen
        // ----------------------------------------------------------

        private static readonly Color CAccent = Color.FromArgb(0, 124, 198);
        private static readonly Color CZacht = Color.FromArgb(232, 243, 250);
        private static readonly Color CInkt = Color.FromArgb(28, 38, 48);
        private static readonly Color CGrijs = Color.FromArgb(102, 110, 118);
        private static readonly Color CRand = Color.FromArgb(212, 217, 222);
        private static readonly Color CFond = Color.FromArgb(247, 249, 251);
        private static readonly Color CInfoRand = Color.FromArgb(226, 230, 234);
        private static readonly Color CGroen = Color.FromArgb(0, 140, 90);

        private void OnPaint(object zender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The overflow count is rebuilt from scratch on every paint by the drawing code below.
            _nietPassend = 0;
            // Negative when scrolled down; every drawn y is shifted by it.
            int yScroll = AutoScrollPosition.Y;
            Indeling(g, true, yScroll);
            TekenVoet(g, yScroll);
        }

        private int Indeling(Graphics g, bool teken, int basis = 0)
        {
            // Used both for measuring (ZetMaat: teken false, basis 0) and for painting; card
            // rectangles are assigned in both cases. Content starts at 52 px in compact mode and
            // at VOET_H = 58 px with headings.
            int y = (_zonderKoppen ? MARGE + 30 : VOET_H) + basis;
            // Row spacing: 7 px in compact mode, GAP otherwise.
            int ruimte = _zonderKoppen ? 7 : GAP;
            if (teken)
                TekenKop(g, basis);
            // aanbodbord onder de titel
            if (_bannerServer != null || _bannerMail)
            {
                if (teken)
                    TekenAanbodBalk(g, y);
                // The banner plus a 12 px gap.
                y += BANNER_H + 12;
            }
            // de rondleiding gaat voor de onboarding
            if (_tourStap >= 0)
                y += Rondleiding(g, y, teken)
                    + (_zonderKoppen ? 8 : 12);
            else if (_onbActief)
                {
                    if (teken)
                        TekenOnboarding(g, y);
                    y += OnbHoogte(g) + (_zonderKoppen ? 8 : 12);
                }
            foreach (Groep gr in _groepen)
            {
                // A missing or "*" heading falls back to its key.
                string kop = FB.trkw(gr.KopKey);
                if (string.IsNullOrEmpty(kop) || kop == "*")
                    kop = gr.KopKey;
                kop = kop.ToUpperInvariant();

                if (!_zonderKoppen)
                {
                    if (teken)
                    {
                        Rectangle krect = new Rectangle(MARGE, y, ClientSize.Width - 2 * MARGE, 18);
                        TextRenderer.DrawText(g, kop, _fKop, krect, CGrijs,
                            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                        // A heading wider than the client area adds to the overflow count.
                        if (TextRenderer.MeasureText(g, kop, _fKop).Width > krect.Width)
                            _nietPassend++;
                    }
                    y += LINK_H;
                }

                for (int i = 0; i < gr.Tegels.Count; i += KOL)
                {
                    // een rij zo hoog als de hoogste kaart, zodat de titels netjes
                    // onder elkaar beginnen
                    int eind = Math.Min(i + KOL, gr.Tegels.Count);
                    int extra = 0;
                    for (int j = i; j < eind; j++)
                        extra = Math.Max(extra, NootHoogte(g, gr.Tegels[j]));
                    int x = MARGE;
                    for (int j = i; j < eind; j++)
                    {
                        gr.Tegels[j].Vak = new Rectangle(x, y, KB, KH + extra);
                        if (teken)
                            TekenTegel(g, gr.Tegels[j]);
                        x += KB + GAP;
                    }
                    y += KH + extra + ruimte;
                }
                // Adds 4 px after each group when headings are shown.
                if (!_zonderKoppen)
                    y += 4;
            }
            return y;
        }

        /// <summary>
        /// Strook onder de titel met het aanbod van de server, of anders de vraag
        /// om de gids. De knop opent het aanbod; ✕ klikt het weg.
        /// </summary>
        private void TekenAanbodBalk(System.Drawing.Graphics g, int y)
        {
            // Laid out from the right: the close mark 32 px in from the right edge, the button 12
            // px left of it and sized to its text plus 28, and the title and line filling the rest
            // with an ellipsis.
            _bannerVak = new Rectangle(22, y, ClientSize.Width - 44, BANNER_H);
            using (SolidBrush zacht = new SolidBrush(CZacht))
            using (Pen rand = new Pen(CAccent, 1f))
            using (GraphicsPath pad = DashIcons.RondRect(_bannerVak, 7))
            {
                g.FillPath(zacht, pad);
                g.DrawPath(rand, pad);
            }
            _bannerSluitVak = new Rectangle(_bannerVak.Right - 32, _bannerVak.Y + 12, LINK_H, LINK_H);
            TextRenderer.DrawText(g, "✕", _fTekst, _bannerSluitVak,
                _bannerSluitHover ? CInkt : CGrijs,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The server button label falls back from Knop to Regel to "OK", the same chain as
            // AanbodKnopTekst.
            string knop = _bannerServer != null
                ? (_bannerServer.Knop != "" ? _bannerServer.Knop
                   : (_bannerServer.Regel != "" ? _bannerServer.Regel : "OK"))
                : Tekst2("AANBOD_KNOP", "Stuur mij de gids");
            Size knopMaat = TextRenderer.MeasureText(g, knop, _fTekst);
            int kw = knopMaat.Width + 28, kh = 28;
            _bannerKnopVak = new Rectangle(_bannerSluitVak.X - 12 - kw, _bannerVak.Y + (BANNER_H - kh) / 2, kw, kh);
            using (SolidBrush vul = new SolidBrush(_bannerKnopHover ? CAccent : Color.White))
            using (Pen rand = new Pen(CAccent, 1f))
            using (GraphicsPath pad = DashIcons.RondRect(_bannerKnopVak, 5))
            {
                g.FillPath(vul, pad);
                g.DrawPath(rand, pad);
            }
            TextRenderer.DrawText(g, knop, _fTekst, _bannerKnopVak, _bannerKnopHover ? Color.White : CAccent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            string titel = _bannerServer != null && _bannerServer.Titel != ""
                ? _bannerServer.Titel
                : Tekst("AANBOD_KAART");
            string regel = _bannerServer != null
                ? _bannerServer.Regel + (_bannerServer.Toelichting != "" ? "  -  " + _bannerServer.Toelichting : "")
                : Tekst("AANBOD_KAART_SUB");
            // The text stops 28 px before the button, so long titles get an ellipsis instead of
            // running under it.
            int textBreed = _bannerKnopVak.X - _bannerVak.X - 28;
            TextRenderer.DrawText(g, titel, _fKop,
                new Rectangle(_bannerVak.X + 16, _bannerVak.Y + 8, textBreed, 16), CInkt,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, regel, _fKlein,
                new Rectangle(_bannerVak.X + 16, _bannerVak.Y + 26, textBreed, 15), CGrijs,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        }

        private void TekenOnboarding(System.Drawing.Graphics g, int y)
        {
            // The height comes from OnbHoogte, so the frame matches the space Indeling reserved.
            int h = OnbHoogte(g);
            _onbVak = new Rectangle(MARGE, y, OnbBreedte(), h);
            using (SolidBrush wit = new SolidBrush(Color.White))
            using (Pen rand = new Pen(CAccent, 1f))
            using (GraphicsPath pad = DashIcons.RondRect(_onbVak, 7))
            {
                g.FillPath(wit, pad);
                g.DrawPath(rand, pad);
            }
            _onbSluitVak = new Rectangle(_onbVak.Right - 30, _onbVak.Y + GAP, LINK_H, LINK_H);
            TextRenderer.DrawText(g, "✕", _fTekst, _onbSluitVak, _onbSluitHover ? CInkt : CGrijs,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The back link only appears with a goal, and it narrows the room left for the
            // heading.
            _onbTerugVak = Rectangle.Empty;
            int rechtsTot = _onbVak.Width - 60; // vanaf links+16
            if (_onbDoel != "")
            {
                string terug = Tekst2("DASHB_ONB_TERUG", "‹ ander doel");
                Size sz = TextRenderer.MeasureText(g, terug, _fKlein);
                _onbTerugVak = new Rectangle(_onbSluitVak.X - 12 - sz.Width, _onbVak.Y + 13, sz.Width, sz.Height);
                TextRenderer.DrawText(g, terug, _fKlein, _onbTerugVak, _onbTerugHover ? CAccent : CGrijs,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                rechtsTot = _onbTerugVak.X - _onbVak.X - 26;
            }
            string kop = Tekst2("DASHB_ONB_KOP", "Aan de slag");
            // The heading gets the goal label appended when the goal is known, looked up by
            // position in ONB_DOELEN.
            int doelIndex = Array.IndexOf(ONB_DOELEN, _onbDoel);
            if (doelIndex >= 0)
                kop = kop + " - " + OnbKeuzeTeksten()[doelIndex];
            string vrt = "";
            if (_onbDoel != "" && _onbStappen.Length > 0)
            {
                int gedaan = 0;
                foreach (OnbStap st in _onbStappen)
                    if (st.Klaar) gedaan++;
                // Progress counts every listed step, the installation step included.
                vrt = string.Format(Tekst2("DASHB_ONB_VOORTGANG", "{0} van {1} gedaan"), gedaan, _onbStappen.Length);
            }
            int vrtBreed = vrt == "" ? 0 : TextRenderer.MeasureText(g, vrt, _fKlein).Width + 14;
            // The heading gets at least 60 px. The progress text follows the measured heading
            // width, capped by that room.
            int kopBreed = Math.Max(60, rechtsTot - vrtBreed);
            Size kopMeet = TextRenderer.MeasureText(g, kop, _fTitel);
            TextRenderer.DrawText(g, kop, _fTitel, new Rectangle(_onbVak.X + 16, _onbVak.Y + GAP, kopBreed, LINK_H),
                CAccent, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            if (vrt != "")
                TextRenderer.DrawText(g, vrt, _fKlein, new Rectangle(_onbVak.X + 16 + Math.Min(kopMeet.Width, kopBreed) + 14, _onbVak.Y + 13, vrtBreed, 16), CGrijs,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (_onbDoel == "")
            {
                // nog geen doel: de vraag en de keuzes
                TextRenderer.DrawText(g, Tekst2("DASHB_ONB_VRAAG", "Waarvoor ga je Evriza gebruiken?"), _fTekst,
                    new Rectangle(_onbVak.X + 16, _onbVak.Y + 34, _onbVak.Width - 32, 18), CInkt,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                string[] keuzes = OnbKeuzes();
                int mx = _onbVak.X + 16, my = _onbVak.Y + VOET_H;
                // Chip slots for hidden goals are emptied so they stop reacting.
                for (int i = keuzes.Length; i < _onbChipVak.Length; i++)
                    _onbChipVak[i] = Rectangle.Empty;
                for (int i = 0; i < keuzes.Length; i++)
                {
                    Size sz = TextRenderer.MeasureText(g, keuzes[i], _fTekst);
                    // The wrap rule must match OnbKeuzeRijen; otherwise OnbHoogte would reserve
                    // the wrong number of rows.
                    if (mx > _onbVak.X + 16 && mx + sz.Width + KNOP_H > _onbVak.Right - 16)
                    {
                        mx = _onbVak.X + 16;
                        my += 30;
                    }
                    _onbChipVak[i] = new Rectangle(mx, my, sz.Width + KNOP_H, KNOP_H);
                    bool hov = _onbChipHover == i;
                    using (SolidBrush vul = new SolidBrush(hov ? CAccent : Color.White))
                    using (Pen rand = new Pen(CAccent, 1f))
                    using (GraphicsPath pad = DashIcons.RondRect(_onbChipVak[i], 14))
                    {
                        g.FillPath(vul, pad);
                        g.DrawPath(rand, pad);
                    }
                    TextRenderer.DrawText(g, keuzes[i], _fTekst, _onbChipVak[i], hov ? Color.White : CAccent,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    mx += _onbChipVak[i].Width + GAP;
                }
                return;
            }
            // Steps start 34 px below the top of the panel, after the optional promise and setup
            // lines.
            y = _onbVak.Y + 34;
            string rijb = BelofteVoorDoel();
            if (rijb != "")
            {
                TextRenderer.DrawText(g, rijb, _fKlein, new Rectangle(_onbVak.X + 16, y, _onbVak.Width - 32, 16), CGrijs,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                y += LINK_H;
            }
            string inr = InrichtenVoorDoel();
            if (inr != "")
            {
                // Setup text on its own line sits 4 px higher and takes LINK_H − 2 px.
                if (InrichtenApart(g))
                {
                    TextRenderer.DrawText(g, inr, _fKlein, new Rectangle(_onbVak.X + 16, y - 4, _onbVak.Width - 32, 16), CAccent,
                        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                    y += LINK_H - 2;
                }
                else
                {
                    // Inline case: the setup text is drawn on the promise line just above, after
                    // the width of the promise and the separator.
                    int begin = TextRenderer.MeasureText(g, rijb + INRICHTEN_SCHEIDING, _fKlein,
                        new System.Drawing.Size(5000, 100), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                    TextRenderer.DrawText(g, inr, _fKlein,
                        new Rectangle(_onbVak.X + 16 + begin, y - LINK_H, Math.Max(GAP, _onbVak.Width - 32 - begin), 16), CAccent,
                        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                }
            }
            for (int i = 0; i < _onbStappen.Length; i++)
            {
                OnbStap st = _onbStappen[i];
                // The whole row is clickable. The button and links inside it are tested first by
                // the click handler.
                st.RijVak = new Rectangle(_onbVak.X + GAP, y, _onbVak.Width - LINK_H, ONB_RIJ);
                st.KnopVak = st.LinkVak = st.LaterVak = Rectangle.Empty;
                bool open = st.Kort == _onbOpenKort;
                // Open rows are measured first, so the highlight behind the row and its body gets
                // the right height.
                int lichB = open ? OnbLichaam(g, st, 0, false) : 0;
                bool hover = _onbRijHover == i;
                if (open || hover)
                    using (SolidBrush zacht = new SolidBrush(CZacht))
                    using (GraphicsPath pad = DashIcons.RondRect(new Rectangle(st.RijVak.X, y, st.RijVak.Width, ONB_RIJ + lichB), 5))
                        g.FillPath(zacht, pad);
                // Done steps get a filled circle with a white check; other steps get an outline.
                Rectangle sirkel = new Rectangle(st.RijVak.X + 6, y + 3, 16, 16);
                if (st.Klaar)
                {
                    using (SolidBrush groen = new SolidBrush(CGroen))
                        g.FillEllipse(groen, sirkel);
                    using (Pen wit = new Pen(Color.White, 2f))
                    {
                        g.DrawLine(wit, sirkel.X + 4f, sirkel.Y + 8.5f, sirkel.X + 7f, sirkel.Y + 11.5f);
                        g.DrawLine(wit, sirkel.X + 7f, sirkel.Y + 11.5f, sirkel.X + 12f, sirkel.Y + 5f);
                    }
                }
                else
                {
                    using (Pen rand = new Pen(CGrijs, 1.6f))
                        g.DrawEllipse(rand, sirkel);
                }
                // The chevron points down for the open row and right otherwise.
                int pijlx = st.RijVak.Right - 18;
                int pijly = y + 11;
                using (Pen pen = new Pen(open || hover ? CAccent : CGrijs, 1.6f))
                {
                    if (open)
                        g.DrawLines(pen, new[] { new Point(pijlx - 4, pijly - 2), new Point(pijlx, pijly + 2), new Point(pijlx + 4, pijly - 2) });
                    else
                        g.DrawLines(pen, new[] { new Point(pijlx - 2, pijly - 4), new Point(pijlx + 2, pijly), new Point(pijlx - 2, pijly + 4) });
                }
                // The open row's title uses the heading font; finished rows that are closed are
                // greyed.
                TextRenderer.DrawText(g, Tekst2(st.TekstKey, st.Terugval), open ? _fKop : _fTekst,
                    new Rectangle(sirkel.Right + GAP, y, st.RijVak.Width - 64, ONB_RIJ),
                    st.Klaar && !open ? CGrijs : CInkt,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                y += ONB_RIJ;
                if (open)
                {
                    OnbLichaam(g, st, y, true);
                    y += lichB;
                }
            }
        }

        // ----------------------------------------------------------
        // De rondleiding in drie stappen
        // ----------------------------------------------------------

        /// <summary>De kaart met de rondleiding; geeft de hoogte terug.</summary>
        private int Rondleiding(System.Drawing.Graphics g, int y, bool teken)
        {
            // The card is 1028 px wide, like the onboarding panel. The step index is clamped to
            // 0–2, so an out-of-range value still draws.
            Rectangle vak = new Rectangle(MARGE, y, 1028, 0);
            int bl = vak.Width - 32;
            int stap = Math.Max(0, Math.Min(TOUR_STAPPEN - 1, _tourStap));

            // de kaart wordt zo hoog als de langste tekst; de knoppen erna vast onderaan
            int tekstH = 0;
            // The height comes from the longest text of the three steps, so moving between steps
            // does not change the card's height.
            for (int i = 0; i < TOUR_STAPPEN; i++)
            {
                string t, s, a, a2;
                TourTekst(i, out t, out s, out a, out a2);
                tekstH = Math.Max(tekstH, TextRenderer.MeasureText(g, s, _fTekst,
                    new System.Drawing.Size(bl, 1000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height);
            }
            string titel, tekst, knop, knop2;
            TourTekst(stap, out titel, out tekst, out knop, out knop2);

            int yTitel = y + 38;
            int yTekst = y + 60;
            int yKnop = yTekst + tekstH + 14;
            bool eenRegel = true;
            // If any step's action buttons plus the right-hand navigation do not fit in the card,
            // the navigation moves to its own row for every step; this also keeps the height
            // fixed.
            for (int i = 0; i < TOUR_STAPPEN; i++)
            {
                string ti, te, k, k2;
                TourTekst(i, out ti, out te, out k, out k2);
                int br = TourKnopBreedte(g, k) + (k2 == "" ? 0 : GAP + TourKnopBreedte(g, k2));
                if (16 + br + 24 + TourRechtsBreedte(g, i) + 16 > vak.Width)
                    eenRegel = false;
            }
            int yOnder = eenRegel ? yKnop : yKnop + 28 + 14;
            // With one row, height = 60 + tekstH + 14 + 28 + 14, so a 32 px text gives 148 px; a
            // second row adds 42.
            vak.Height = yOnder + 28 + 14 - y;
            if (!teken)
                return vak.Height;
            TekenRondleiding(g, vak, stap, titel, tekst, knop, knop2, yTitel, yTekst, tekstH, yKnop,
                yOnder);
            return vak.Height;
        }

        private static void TourTekst(int stap, out string titel, out string tekst, out string knop,
            out string knop2)
        {
            // Only the last step has a second button. knop2 stays empty otherwise, which hides it.
            knop2 = "";
            switch (stap)
            {
                case 0:
                    titel = Tekst2("DASHB_TOUR_1_TITEL", "Sleep een document op Drag & Drop");
                    tekst = Tekst2("DASHB_TOUR_1_TEKST", "Sleep een bestand op het venster van Drag & Drop en je krijgt meteen een PDF terug. Printen naar Evriza PDF werkt ook, vanuit elk programma.");
                    knop = Tekst2("DASHB_TOUR_1_KNOP", "Open Drag & Drop");
                    break;
                case 1:
                    titel = Tekst2("DASHB_TOUR_2_TITEL", "Je briefpapier toevoegen");
                    // Step 2 names the demo letterhead set through {0}.
                    tekst = string.Format(Tekst2("DASHB_TOUR_2_TEKST", "Er staat al een demoset klaar: \"{0}\". Zet er je eigen briefpapier in - een PDF van je huisstijl - of gooi de demoset weg als je hem niet nodig hebt."),
                        DemoBriefpapier());
                    knop = Tekst2("DASHB_TOUR_2_KNOP", "Open Briefpapiersets");
                    break;
                default:
                    titel = Tekst2("DASHB_TOUR_3_TITEL", "Je handtekening erop");
                    tekst = Tekst2("DASHB_TOUR_3_TEKST", "Maak van een foto of met de webcam een transparante handtekening. Daarna kies je hoe hij op je documenten komt: op een vaste plek, vanzelf onder je naam, of waar je een code in de tekst zet.");
                    knop = Tekst2("DASHB_TOUR_3_KNOP", "Handtekening maken");
                    knop2 = Tekst2("DASHB_TOUR_3_KNOP2", "De drie manieren");
                    break;
            }
        }

        private void TekenRondleiding(System.Drawing.Graphics g, Rectangle vak, int stap,
            string titel, string tekst, string knop, string knop2, int yTitel, int yTekst, int tekstH, int yKnop, int yOnder)
        {
            int y = vak.Y;
            int bl = vak.Width - 32;
            using (SolidBrush wit = new SolidBrush(Color.White))
            using (Pen rand = new Pen(CAccent, 1f))
            using (GraphicsPath pad = DashIcons.RondRect(vak, 7))
            {
                g.FillPath(wit, pad);
                g.DrawPath(rand, pad);
            }
            // The step counter is right-aligned at the top. The dots sit left of it, filled up to
            // and including the current step.
            string deel = string.Format(Tekst2("DASHB_TOUR_STAP", "Stap {0} van {1}"), stap + 1, TOUR_STAPPEN);
            Size szDeel = TextRenderer.MeasureText(g, deel, _fKlein);
            Rectangle rDeel = new Rectangle(vak.Right - 16 - szDeel.Width, y + 13, szDeel.Width, szDeel.Height);
            TextRenderer.DrawText(g, deel, _fKlein, rDeel, CGrijs,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            for (int i = 0; i < TOUR_STAPPEN; i++)
            {
                Rectangle stip = new Rectangle(rDeel.X - 14 - (TOUR_STAPPEN - 1 - i) * 13, y + 16, 8, 8);
                if (i <= stap)
                    using (SolidBrush staat = new SolidBrush(CAccent))
                        g.FillEllipse(staat, stip);
                else
                    using (Pen toon = new Pen(CGrijs, 1f))
                        g.DrawEllipse(toon, stip);
            }
            // The heading width stops left of the dots, but is at least 60 px.
            int bkop = rDeel.X - 14 - TOUR_STAPPEN * 13 - (vak.X + 16) - 8;
            TextRenderer.DrawText(g, Tekst2("DASHB_TOUR_KOP", "Welkom - in drie stappen op weg"), _fTitel,
                new Rectangle(vak.X + 16, y + GAP, Math.Max(60, bkop), LINK_H), CAccent,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, titel, _fKop, new Rectangle(vak.X + 16, yTitel, bl, 18), CInkt,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, tekst, _fTekst, new Rectangle(vak.X + 16, yTekst, bl, tekstH), CInkt,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
            _tourActieVak = TourKnop(g, knop, vak.X + 16, yKnop, false, _tourHover == "actie");
            _tourActie2Vak = knop2 == "" ? Rectangle.Empty
                : TourKnop(g, knop2, _tourActieVak.Right + GAP, yKnop, false, _tourHover == "actie2");
            // On the last step Next becomes Done, which ends the tour as completed.
            string volgendeTekst = stap == TOUR_STAPPEN - 1
                ? Tekst2("DASHB_TOUR_KLAAR", "Klaar")
                : Tekst2("DASHB_TOUR_VOLGENDE", "Volgende") + "  →";
            int br = TextRenderer.MeasureText(g, volgendeTekst, _fTekst).Width + 28;
            _tourVolgendeVak = TourKnop(g, volgendeTekst, vak.Right - 16 - br, yOnder, true,
                _tourHover == "volgende");
            string txtO = Tekst2("DASHB_TOUR_OVERSLAAN", "Overslaan");
            Size szO = TextRenderer.MeasureText(g, txtO, _fTekst);
            // Right to left: Next/Done, then Skip 18 px to its left, then Previous 18 px left of
            // Skip from the second step on.
            _tourOverslaanVak = new Rectangle(_tourVolgendeVak.X - 18 - szO.Width, yOnder + (28 - szO.Height) / 2,
                szO.Width, szO.Height);
            TextRenderer.DrawText(g, txtO, _fTekst, _tourOverslaanVak,
                _tourHover == "overslaan" ? CInkt : CGrijs,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            _tourVorigeVak = Rectangle.Empty;
            if (stap > 0)
            {
                string txtV = Tekst2("DASHB_TOUR_VORIGE", "‹ Vorige");
                Size szV = TextRenderer.MeasureText(g, txtV, _fTekst);
                _tourVorigeVak = new Rectangle(_tourOverslaanVak.X - 18 - szV.Width, yOnder + (28 - szV.Height) / 2,
                    szV.Width, szV.Height);
                TextRenderer.DrawText(g, txtV, _fTekst, _tourVorigeVak,
                    _tourHover == "vorige" ? CAccent : CGrijs,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }

        private int TourKnopBreedte(System.Drawing.Graphics g, string tekst)
        {
            // Same width formula as TourKnop (text + 28), so measurements match the drawn buttons;
            // empty text gives 0.
            return string.IsNullOrEmpty(tekst) ? 0
                : TextRenderer.MeasureText(g, tekst, _fTekst).Width + 28;
        }

        private int TourRechtsBreedte(System.Drawing.Graphics g, int stap)
        {
            // Width of one step's right-hand controls, mirroring their placement in
            // TekenRondleiding.
            string volgendeTekst = stap == TOUR_STAPPEN - 1
                ? Tekst2("DASHB_TOUR_KLAAR", "Klaar")
                : Tekst2("DASHB_TOUR_VOLGENDE", "Volgende") + "  →";
            int breed = TourKnopBreedte(g, volgendeTekst)
                + 18 + TextRenderer.MeasureText(g, Tekst2("DASHB_TOUR_OVERSLAAN", "Overslaan"), _fTekst).Width;
            if (stap > 0)
                breed += 18 + TextRenderer.MeasureText(g, Tekst2("DASHB_TOUR_VORIGE", "‹ Vorige"), _fTekst).Width;
            return breed;
        }

        private Rectangle TourKnop(System.Drawing.Graphics g, string tekst, int x, int y, bool primair,
            bool hover)
        {
            // Buttons are 28 px tall. Primary buttons are always filled, and others fill on hover.
            // The rectangle is returned so callers can hit-test it.
            Rectangle vak = new Rectangle(x, y, TextRenderer.MeasureText(g, tekst, _fTekst).Width + 28, 28);
            bool vul = primair || hover;
            using (SolidBrush b = new SolidBrush(vul ? CAccent : Color.White))
            using (Pen rand = new Pen(CAccent, 1f))
            using (GraphicsPath pad = DashIcons.RondRect(vak, 5))
            {
                g.FillPath(b, pad);
                g.DrawPath(rand, pad);
            }
            TextRenderer.DrawText(g, tekst, _fTekst, vak, vul ? Color.White : CAccent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            return vak;
        }

        private static string DemoBriefpapier()
        {
            try
            {
                // A demo set name stored in the ini wins over the table text.
                string naam = FB.linivar("Letterhead", "DemoSetName", "");
                if (naam.Length > 0) return naam;
            }
            catch { }
            return Tekst2("LHDEMO_SETNAME", "Demo-briefpapier");
        }

        private void TourNaar(int stap)
        {
            // Resized because the tour card replaces the onboarding panel and has its own height.
            _tourStap = stap;
            _tourHover = "";
            ZetMaat();
            Invalidate();
        }

        private void TourEinde(bool afgemaakt)
        {
            // Stores whether the tour was finished or skipped, then rebuilds so the onboarding
            // panel can return.
            try { FB.winivar("Onboarding", "Rondleiding", afgemaakt ? "klaar" : "overgeslagen"); }
            catch { }
            if (_tourTellen)
                Verwerking.Rondleiding(afgemaakt);
            _tourTellen = false;
            _tourStap = -1;
            _tourHover = "";
            HerbouwScherm();
        }

        private void TekenKop(System.Drawing.Graphics g, int basis)
        {
            // Title, version and accent bar are shifted by basis, so they scroll with the content.
            string merk = Merknaam();
            using (SolidBrush inkt = new SolidBrush(CInkt))
            using (SolidBrush grijs = new SolidBrush(CGrijs))
            using (SolidBrush acc = new SolidBrush(CAccent))
            {
                TextRenderer.DrawText(g, merk, _fGroot, new Point(20, 12 + basis), CInkt,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                if (!string.IsNullOrEmpty(_versie))
                {
                    Size sz = TextRenderer.MeasureText(g, _versie, _fKlein);
                    TextRenderer.DrawText(g, _versie, _fKlein,
                        new Point(ClientSize.Width - 22 - sz.Width, 22 + basis), CGrijs,
                        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                }
                g.FillRectangle(acc, MARGE, 44 + basis, 40, 3);
            }
        }

        private void TekenTegel(System.Drawing.Graphics g, Tegel t)
        {
            // Info cards use the background colour and a light border, and ignore hover.
            Color vul = t.Info ? CFond : (t.Hover ? CZacht : Color.White);
            Color rnd = t.Info ? CInfoRand : (t.Hover ? CAccent : CRand);
            using (SolidBrush b = new SolidBrush(vul))
            using (Pen p = new Pen(rnd, t.Hover && !t.Info ? 2f : 1f))
            using (GraphicsPath pad = DashIcons.RondRect(t.Vak, 7))
            {
                g.FillPath(b, pad);
                g.DrawPath(p, pad);
            }
            // The icon sits 14 px from the left and 21 px from the top.
            DashIcons.Teken(g, t.Merk, new Rectangle(t.Vak.X + 14, t.Vak.Y + 21, IK, IK), t.Info);

            int tx = t.Vak.X + 14 + IK + 12;
            // Text column: 336 − 14 − 44 − 12 − 12 = 254 px.
            int txBreed = KB - 14 - IK - 12 - 12;
            Color kleur = t.Info ? CGrijs : CInkt;
            // De titel krijgt hoogstens 40 pixels; is hij hoger, dan telt hij als niet passend.
            TextFormatFlags vlag = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            string titel = Tekst(t.TitelKey);
            Size titelMeet = TextRenderer.MeasureText(g, titel, _fTitel, new Size(txBreed, 1000), vlag);
            // The title is capped at 40 px. A taller title is clipped and counted as overflow.
            int titelH = Math.Min(titelMeet.Height, 40);
            TextRenderer.DrawText(g, titel, _fTitel,
                new Rectangle(tx, t.Vak.Y + GAP, txBreed, titelH), kleur, vlag);
            string beschrijving = Tekst(t.TekstKey);
            int yStart = t.Vak.Y + GAP + titelH + 4;
            // Description area: KH minus the title block and 8 px. For example, a 17 px title
            // leaves 86 − 31 − 8 = 47 px.
            Rectangle textRect = new Rectangle(tx, yStart, txBreed, KH - (GAP + titelH + 4) - 8);
            Font gebruikFont = _fTekst;
            Size omschrijvingMeet = TextRenderer.MeasureText(g, beschrijving, gebruikFont, new Size(txBreed, 1000), vlag);
            // If the description does not fit, candidate sizes are tried in order and the first
            // that fits is kept; rejected fonts are disposed. If none fits, the normal font is
            // drawn with an ellipsis.
            if (omschrijvingMeet.Height > textRect.Height)
            {
                foreach (float pt in new float[] { 8.5f, 8.0f, 7.5f })
                {
                    Font kandidaat = new Font(_fTekst.FontFamily, pt, _fTekst.Style);
                    Size meet = TextRenderer.MeasureText(g, beschrijving, kandidaat, new Size(txBreed, 1000), vlag);
                    if (meet.Height <= textRect.Height)
                    {
                        gebruikFont = kandidaat;
                        omschrijvingMeet = meet;
                        break;
                    }
                    kandidaat.Dispose();
                }
            }
            TextRenderer.DrawText(g, beschrijving, gebruikFont, textRect, CGrijs,
                vlag | TextFormatFlags.EndEllipsis);
            // Only a font created here is disposed; the shared _fTekst stays.
            if (!ReferenceEquals(gebruikFont, _fTekst))
                gebruikFont.Dispose();
            if (titelMeet.Height > 40 || omschrijvingMeet.Height > textRect.Height)
                _nietPassend++;
            // The note only shows when the row gave this card extra height and the card has no
            // offer. It sits below the links, 300 px wide and centred.
            if (t.Vak.Height > KH && string.IsNullOrEmpty(t.Aanbod) && !string.IsNullOrEmpty(t.Noot))
            {
                string noot = t.Noot;
                Rectangle nr = new Rectangle(t.Vak.X + 18, t.Vak.Y + KH - 6 + LinkHoogte(t), 300, t.Vak.Height - KH - LinkHoogte(t));
                TextRenderer.DrawText(g, noot, _fKlein, nr, CGrijs, vlag | TextFormatFlags.HorizontalCenter);
            }
            if (!string.IsNullOrEmpty(t.Aanbod))
                TekenAanbodKnop(g, t);
            // Links are drawn last, at the bottom of the card.
            TekenInfoLink(g, t);
        }

        /// <summary>Label van de informatielink (standaard "Meer informatie..."; anders zelf bepaald, bijvoorbeeld "Handleiding...").</summary>
        private string InfoLinkTekst(Tegel t)
        {
            return t.InfoTekst ?? Tekst2("DASHB_MEERINFO", "Meer informatie...");
        }

        /// <summary>Passen de informatie- en videolink samen op één regel?</summary>
        private bool LinksOpEenRegel(Tegel t)
        {
            // With one link or none there is nothing to combine. Two links share a line only when
            // the info label, separator and video label fit in 300 px, the same width used for
            // notes and link lines.
            if (string.IsNullOrEmpty(t.InfoUrl) || string.IsNullOrEmpty(t.VideoUrl))
                return true;
            TextFormatFlags vlag = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            int breed = TextRenderer.MeasureText(InfoLinkTekst(t) + "  ·  "
                + Tekst2("DASHB_VIDEO", "Bekijk de video"), _fKlein, new Size(1000, LINK_H), vlag).Width;
            return breed <= 300;
        }

        /// <summary>Hoogte van het link-stuk onder de kaarttekst.</summary>
        private int LinkHoogte(Tegel t)
        {
            // One LINK_H per link line: two links side by side give 20 px, stacked 40 px, and none
            // 0.
            int n = (string.IsNullOrEmpty(t.InfoUrl) ? 0 : 1) + (string.IsNullOrEmpty(t.VideoUrl) ? 0 : 1);
            if (n == 2 && LinksOpEenRegel(t))
                n = 1;
            return n * LINK_H;
        }

        private void TekenInfoLink(System.Drawing.Graphics g, Tegel t)
        {
            // Rectangles are reset first. Link lines start 8 px above the bottom of the base card.
            t.InfoVak = t.VideoVak = Rectangle.Empty;
            int y = t.Vak.Y + KH - 8;
            if (!string.IsNullOrEmpty(t.InfoUrl) && !string.IsNullOrEmpty(t.VideoUrl) && LinksOpEenRegel(t))
            {
                // video rechts uitgelijnd, de informatielink links ervan,
                // gescheiden door een punt
                t.VideoVak = TekenLinkRegel(g, t, Tekst2("DASHB_VIDEO", "Bekijk de video"), y, t.VideoHover);
                TextFormatFlags vlag = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
                // The separator goes directly left of the video link, and the info link is
                // right-aligned against the separator.
                int breedM = TextRenderer.MeasureText(g, LINK_SCHEIDING, _fKlein, new Size(1000, LINK_H), vlag).Width;
                TextRenderer.DrawText(g, LINK_SCHEIDING, _fKlein,
                    new Rectangle(t.VideoVak.X - breedM, y, breedM, LINK_H), CGrijs, vlag | TextFormatFlags.VerticalCenter);
                t.InfoVak = TekenLinkRegel(g, t, InfoLinkTekst(t), y, t.InfoHover, t.VideoVak.X - breedM);
                return;
            }
            if (!string.IsNullOrEmpty(t.InfoUrl))
            {
                t.InfoVak = TekenLinkRegel(g, t, InfoLinkTekst(t), y, t.InfoHover);
                // Stacked case: the video link goes on the line below the info link.
                y += LINK_H;
            }
            if (!string.IsNullOrEmpty(t.VideoUrl))
                t.VideoVak = TekenLinkRegel(g, t, Tekst2("DASHB_VIDEO", "Bekijk de video"), y, t.VideoHover);

        }

        /// <summary>Eén linkregel uitgelijnd rechts. rechts is de rechterrand van de link, of -1 voor de rand van de kaart.</summary>
        private Rectangle TekenLinkRegel(System.Drawing.Graphics g, Tegel t, string tekst, int y, bool hover, int rechts = -1)
        {
            // Width is capped at 300 px. Without an explicit right edge, the link ends 18 px
            // inside the card.
            TextFormatFlags vlag = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            Size sz = TextRenderer.MeasureText(g, tekst, _fKlein, new Size(300, LINK_H), vlag);
            int b = Math.Min(sz.Width, 300);
            if (rechts < 0)
                rechts = t.Vak.Right - 18;
            Rectangle vak = new Rectangle(rechts - b, y, b, LINK_H);
            // Onder de muis onderstreept.
            using (Font stijl = hover ? new Font(_fKlein, FontStyle.Underline) : null)
                TextRenderer.DrawText(g, tekst, stijl ?? _fKlein, vak,
                    CAccent, vlag | TextFormatFlags.VerticalCenter);
            return vak;
        }

        private static string AanbodKnopTekst(Tegel t)
        {
            // Server offers take precedence over the Aanbod code. An unknown code gets the "during
            // the trial" label.
            if (t.Server != null)
                return t.Server.Knop != "" ? t.Server.Knop : (t.Server.Regel != "" ? t.Server.Regel : "OK");
            if (t.Aanbod == "mail") return Tekst2("AANBOD_KNOP", "Stuur mij de gids");
            if (t.Aanbod == "plek") return Tekst2("DASHB_SR_PLEK_KNOP", "Neem een SendReady-plek");
            if (t.Aanbod == "30") return Tekst2("DASHB_SR_TRY30", "Activeer 30 dagen");
            return Tekst2("DASHB_SR_TRY14", "Zet aan tijdens de proef");
        }

        private static string AanbodReden(Tegel t)
        {
            // Renewal offers show their title; other server offers show their line plus the
            // optional explanation. The seat reason includes the number of free seats.
            if (t.Server != null)
                return t.Server.Soort == "verlenging" ? t.Server.Titel
                    : t.Server.Regel + (t.Server.Toelichting != "" ? "  -  " + t.Server.Toelichting : "");
            if (t.Aanbod == "mail") return Tekst2("AANBOD_WAAROM", "Eén bericht, geen nieuwsbrief");
            if (t.Aanbod == "plek") return string.Format(Tekst2("DASHB_SR_PLEK_WAAROM", "Zit in je licentie - vrije plekken: {0}"),
                ObneVio.EvrizaCloudLicense.SendReadyPlekkenVrij());
            if (t.Aanbod == "30") return Tekst2("DASHB_SR_WHY30", "Apart product - eenmalig 30 dagen te proberen");
            return Tekst2("DASHB_SR_WHY14", "Apart product - loopt mee met je proefperiode");
        }

        /// <summary>Breedte van de aanbodknop: de tekst plus ruimte, zoals de bannerknop.</summary>
        private int AanbodKnopBreedte(System.Drawing.Graphics g, Tegel t)
        {
            return TextRenderer.MeasureText(g, AanbodKnopTekst(t), _fTekst).Width + 28;
        }

        /// <summary>Hoogte van de aanbodstrook: de reden pakt de breedte tot de knop.</summary>
        private int AanbodStrookHoogte(System.Drawing.Graphics g, Tegel t)
        {
            // The reason wraps in the width left of the button: 300 − button − 8, but at least 40.
            // Height is the text plus 12, at least 34. For example, a 120 px button leaves 172 px,
            // and two 13 px lines give 38.
            int breed = 300 - AanbodKnopBreedte(g, t) - 8;
            Size maat = TextRenderer.MeasureText(g, AanbodReden(t), _fKlein,
                new System.Drawing.Size(Math.Max(breed, 40), 1000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            return Math.Max(34, maat.Height + 12);
        }

        private void TekenAanbodKnop(System.Drawing.Graphics g, Tegel t)
        {
            string tekst = AanbodKnopTekst(t);
            int breed = AanbodKnopBreedte(g, t);
            int hoog = KNOP_H;
            // The strip is whatever the card got beyond KH and the links. The button is centred in
            // it, 18 px from the right edge, and the reason fills the space to its left.
            int strook = t.Vak.Height - KH - LinkHoogte(t);
            int sy = t.Vak.Y + KH + LinkHoogte(t);
            t.KnopVak = new Rectangle(t.Vak.Right - 18 - breed, sy + (strook - hoog) / 2 - 2, breed, hoog);
            Color vul = t.KnopHover ? CAccent : Color.White;
            Color tekstkleur = t.KnopHover ? Color.White : CAccent;
            using (SolidBrush b = new SolidBrush(vul))
            using (Pen rnd = new Pen(CAccent, 1f))
            using (GraphicsPath pad = DashIcons.RondRect(t.KnopVak, 5))
            {
                g.FillPath(b, pad);
                g.DrawPath(rnd, pad);
            }
            TextRenderer.DrawText(g, tekst, _fTekst, t.KnopVak, tekstkleur,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            string reden = AanbodReden(t);
            Rectangle regelVak = new Rectangle(t.Vak.X + 18, sy - 2, t.KnopVak.X - t.Vak.X - 26, strook - 4);
            TextRenderer.DrawText(g, reden, _fKlein, regelVak, CGrijs,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }

        private static string Tekst2(string sleutel, string terugval)
        {
            // Tekst returns the key when nothing is found, so both the key and an empty value lead
            // to the fallback.
            string w = Tekst(sleutel);
            if (w != sleutel && !string.IsNullOrEmpty(w))
                return w;
            return terugval;
        }

        /// <summary>Hoogte van het extra blok onder de kaarttekst: aanbodstrook of noot, plus de links.</summary>
        private int NootHoogte(System.Drawing.Graphics g, Tegel t)
        {
            // An offer strip replaces the note; with neither, only the links count. A note is
            // measured at 300 px wide, plus 12 px padding.
            int linkH = LinkHoogte(t);
            if (!string.IsNullOrEmpty(t.Aanbod))
                return AanbodStrookHoogte(g, t) + linkH;
            if (string.IsNullOrEmpty(t.Noot))
                return linkH;
            TextFormatFlags vlag = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            Size maat = TextRenderer.MeasureText(g, t.Noot, _fKlein, new Size(300, 1000), vlag);
            return maat.Height + 12 + linkH;
        }

        private static string Tekst(string sleutel)
        {
            try
            {
                // A missing or "*" entry returns the key itself. "&&" becomes "&", and a literal
                // backslash-n becomes a line break.
                string t = FB.trkw(sleutel);
                if (string.IsNullOrEmpty(t) || t == "*")
                    return sleutel;
                return t.Replace("&&", "&").Replace("\\n", Environment.NewLine);
            }
            catch { return sleutel; }
        }

        private void TekenVoet(System.Drawing.Graphics g, int basis)
        {
            // Footer top: the content height minus VOET_H, shifted by the scroll offset; the
            // separator line sits 8 px above it. y1 holds the right-aligned links, y2 the licence
            // row.
            int vv = (_inhoudHoogte > 0 ? _inhoudHoogte : ClientSize.Height) - VOET_H + basis;
            using (Pen rand = new Pen(CRand))
                g.DrawLine(rand, MARGE, vv - 8, ClientSize.Width - MARGE, vv - 8);
            int y1 = vv + 2;
            int y2 = vv + 28;

            // Help rechtsboven in de voet.
            string faq = "?  " + FB.trkw("DASHB_FAQ_KORT");
            // A result ending in the key is treated as missing.
            if (faq.EndsWith("DASHB_FAQ_KORT"))
                faq = "?  Help";
            Size szf = TextRenderer.MeasureText(g, faq, _fTekst);
            _helpVak = new Rectangle(ClientSize.Width - MARGE - szf.Width, y1, szf.Width, szf.Height);
            TextRenderer.DrawText(g, faq, _fTekst, _helpVak, _helpHover ? CAccent : CGrijs,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

            _onbOpnieuwVak = Rectangle.Empty;
            // The "get started" link only appears while the panel is hidden, to the left of Help.
            if (!_onbActief)
            {
                string hulp = FB.trkw("DASHB_ONB_OPNIEUW");
                if (hulp == "*" || hulp.EndsWith("DASHB_ONB_OPNIEUW"))
                    hulp = "Aan de slag…";
                Size szh = TextRenderer.MeasureText(g, hulp, _fTekst);
                _onbOpnieuwVak = new Rectangle(_helpVak.X - 24 - szh.Width, y1, szh.Width, szh.Height);
                TextRenderer.DrawText(g, hulp, _fTekst, _onbOpnieuwVak,
                    _onbOpnieuwHover ? CAccent : CGrijs,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }

            _tourOpnieuwVak = Rectangle.Empty;
            // The tour link sits left of the previous link, and is hidden while the tour runs.
            if (_tourStap < 0)
            {
                string hulp = Tekst2("DASHB_TOUR_OPNIEUW", "Rondleiding…");
                Size szh = TextRenderer.MeasureText(g, hulp, _fTekst);
                int vanaf = _onbOpnieuwVak.IsEmpty ? _helpVak.X : _onbOpnieuwVak.X;
                _tourOpnieuwVak = new Rectangle(vanaf - 24 - szh.Width, y1, szh.Width, szh.Height);
                TextRenderer.DrawText(g, hulp, _fTekst, _tourOpnieuwVak,
                    _tourOpnieuwHover ? CAccent : CGrijs,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }

            _verlengVak = Rectangle.Empty;
            string verlengTekst = "";
            Color kleur = CGrijs;
            try
            {
                // Nooit voor een lopende proef of zonder licentie-afloopdatum.
                if (!Vervaldatum.IsProef() && Vervaldatum.ToonInDashboard())
                {
                    verlengTekst = Vervaldatum.Regel();
                    // The colour depends on the expiry stage, with its own colour for the expired,
                    // last and nearly-expired stages; other stages stay grey.
                    Vervaldatum.Stand stand = Vervaldatum.HuidigeStand();
                    if (stand == Vervaldatum.Stand.Verlopen)
                        kleur = Color.FromArgb(190, 45, 40);
                    else if (stand == Vervaldatum.Stand.Laatste)
                        kleur = Color.FromArgb(170, 105, 15);
                    else if (stand == Vervaldatum.Stand.Bijna)
                        kleur = Color.FromArgb(150, 120, 60);
                }
            }
            catch { }

            // The overflow count replaces the licence line only when tracing is on.
            bool tePassen = _nietPassend > 0 && ToonPasNietMelding();
            string passet = tePassen
                ? _nietPassend.ToString() + "x tekst past niet op deze kaart"
                : _licentie;
            int rechts = ClientSize.Width - MARGE;
            // With an expiry line, the renew button goes at the right; without one, the
            // licence-entry link takes that place. rechts then moves left past whichever was
            // drawn.
            if (verlengTekst != "")
            {
                string knop = "";
                try { knop = Vervaldatum.KnopTekst(); } catch { }
                if (knop != "")
                {
                    Size sz = TextRenderer.MeasureText(g, knop, _fTekst);
                    _verlengVak = new Rectangle(rechts - sz.Width - 20, y2 - 5, sz.Width + 20, sz.Height + 10);
                    using (SolidBrush vul = new SolidBrush(_verlengHover ? CAccent : Color.White))
                    using (Pen rand = new Pen(CAccent))
                    using (GraphicsPath pad = DashIcons.RondRect(_verlengVak, 5))
                    {
                        g.FillPath(vul, pad);
                        g.DrawPath(rand, pad);
                    }
                    TextRenderer.DrawText(g, knop, _fTekst, _verlengVak,
                        _verlengHover ? Color.White : CAccent,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    rechts = _verlengVak.X - 14;
                }
            }
            _licInvoerVak = Rectangle.Empty;
            if (verlengTekst == "")
            {
                string knopL = Tekst2("DASHB_LIC_INVOEREN", "Licentie invoeren…");
                Size szL = TextRenderer.MeasureText(g, knopL, _fTekst);
                _licInvoerVak = new Rectangle(rechts - szL.Width, y2, szL.Width, szL.Height);
                TextRenderer.DrawText(g, knopL, _fTekst, _licInvoerVak,
                    _licInvoerHover ? CAccent : CGrijs,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                rechts = _licInvoerVak.X - 24;
            }

            // Laat de licentieregel naast de verlengknop te weinig ruimte voor
            // de vervaltekst, dan telt dat als niet passende tekst.
            if (verlengTekst != "" && !string.IsNullOrEmpty(_licentie))
            {
                // Counts as overflow when, next to the renew button, the licence line leaves 40 px
                // or less for the expiry text after the 18 px gap.
                int bruikbaar = Math.Max(0, rechts - MARGE);
                int breedte = Math.Min(TextRenderer.MeasureText(g, _licentie, _fTekst).Width, bruikbaar);
                if (bruikbaar - breedte - 18 <= 40)
                    _nietPassend++;
            }

            int links = MARGE;
            TextFormatFlags kort = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            // Left to right: the trial-expired text in red, then the licence line or overflow
            // count, then the expiry text only when more than 40 px remain. Each is cut to the
            // remaining width with an ellipsis.
            if (!tePassen && _proefVerlopen.Length > 0)
            {
                Size szv = TextRenderer.MeasureText(g, _proefVerlopen, _fTekst);
                int breedte = Math.Min(szv.Width, Math.Max(0, rechts - links));
                TextRenderer.DrawText(g, _proefVerlopen, _fTekst,
                    new Rectangle(links, y2, breedte, szv.Height), Suitestijl.Rood, kort);
                links += breedte + 18;
            }
            if (!string.IsNullOrEmpty(passet))
            {
                Size szp = TextRenderer.MeasureText(g, passet, _fTekst);
                int breedte = Math.Min(szp.Width, Math.Max(0, rechts - links));
                TextRenderer.DrawText(g, passet, _fTekst, new Rectangle(links, y2, breedte, szp.Height),
                    tePassen ? Color.FromArgb(200, 60, 60) : CGrijs, kort);
                links += breedte + 18;
            }
            if (verlengTekst != "" && rechts - links > 40)
            {
                Size szt = TextRenderer.MeasureText(g, verlengTekst, _fTekst);
                int breedte = Math.Min(szt.Width, rechts - links);
                TextRenderer.DrawText(g, verlengTekst, _fTekst, new Rectangle(links, y2, breedte, szt.Height), kleur, kort);
            }
        }

        // ----------------------------------------------------------
        // Muis
        // ----------------------------------------------------------

        private void OnMouseMove(object zender, MouseEventArgs e)
        {
            // Recomputes every hover flag from the stored rectangles, and repaints only when one
            // of them changed.
            Point p = e.Location;
            bool wijzig = false;
            foreach (Groep gr in _groepen)
                foreach (Tegel t in gr.Tegels)
                {
                    // Info cards get no card hover, but their offer button and links still do.
                    bool h = !t.Info && t.Vak.Contains(p);
                    if (h != t.Hover) { t.Hover = h; wijzig = true; }
                    bool hk = !string.IsNullOrEmpty(t.Aanbod) && t.KnopVak.Contains(p);
                    if (hk != t.KnopHover) { t.KnopHover = hk; wijzig = true; }
                    bool hl = !t.InfoVak.IsEmpty && t.InfoVak.Contains(p);
                    if (hl != t.InfoHover) { t.InfoHover = hl; wijzig = true; }
                    bool hv = !t.VideoVak.IsEmpty && t.VideoVak.Contains(p);
                    if (hv != t.VideoHover) { t.VideoHover = hv; wijzig = true; }
                }
            bool bord = _bannerServer != null || _bannerMail;
            bool hb = bord && _bannerKnopVak.Contains(p);
            if (hb != _bannerKnopHover)
            {
                _bannerKnopHover = hb;
                wijzig = true;
            }
            bool hs = bord && _bannerSluitVak.Contains(p);
            if (hs != _bannerSluitHover)
            {
                _bannerSluitHover = hs;
                wijzig = true;
            }
            int nChip = -1, nRij = -1;
            string odH = "", odR = "";
            bool hGeenOnb = false;
            // Onboarding hover is only tracked while the panel shows and no tour runs, matching
            // the click handler.
            if (_onbActief && _tourStap < 0)
            {
                hGeenOnb = _onbSluitVak.Contains(p);
                bool ht = !_onbTerugVak.IsEmpty && _onbTerugVak.Contains(p);
                if (ht != _onbTerugHover)
                {
                    _onbTerugHover = ht;
                    wijzig = true;
                }
                if (_onbDoel == "")
                {
                    for (int i = 0; i < _onbChipVak.Length; i++)
                        if (_onbChipVak[i].Contains(p)) nChip = i;
                }
                else
                    for (int i = 0; i < _onbStappen.Length; i++)
                    {
                        if (_onbStappen[i].RijVak.Contains(p)) nRij = i;
                        if (!_onbStappen[i].KnopVak.IsEmpty && _onbStappen[i].KnopVak.Contains(p))
                            odH = _onbStappen[i].Kort;
                        if (!_onbStappen[i].LinkVak.IsEmpty && _onbStappen[i].LinkVak.Contains(p))
                            odR = _onbStappen[i].Kort;
                        // The defer link overrides the help-link key for the same step.
                        if (!_onbStappen[i].LaterVak.IsEmpty && _onbStappen[i].LaterVak.Contains(p))
                            odR = "later:" + _onbStappen[i].Kort;
                    }
            }
            if (odH != _onbKnopHover) { _onbKnopHover = odH; wijzig = true; }
            if (odR != _onbLinkHover) { _onbLinkHover = odR; wijzig = true; }
            if (nChip != _onbChipHover) { _onbChipHover = nChip; wijzig = true; }
            if (nRij != _onbRijHover) { _onbRijHover = nRij; wijzig = true; }
            if (hGeenOnb != _onbSluitHover) { _onbSluitHover = hGeenOnb; wijzig = true; }

            bool hh = _helpVak.Contains(p);
            if (hh != _helpHover) { _helpHover = hh; wijzig = true; }
            bool ho = !_onbOpnieuwVak.IsEmpty && _onbOpnieuwVak.Contains(p);
            if (ho != _onbOpnieuwHover) { _onbOpnieuwHover = ho; wijzig = true; }
            // Rondleiding-knoppen
            string th = "";
            if (_tourStap >= 0)
            {
                if (_tourActieVak.Contains(p)) th = "actie";
                else if (!_tourActie2Vak.IsEmpty && _tourActie2Vak.Contains(p)) th = "actie2";
                else if (_tourVolgendeVak.Contains(p)) th = "volgende";
                else if (_tourOverslaanVak.Contains(p)) th = "overslaan";
                else if (!_tourVorigeVak.IsEmpty && _tourVorigeVak.Contains(p)) th = "vorige";
            }
            if (th != _tourHover)
            {
                _tourHover = th;
                wijzig = true;
            }
            bool ht2 = !_tourOpnieuwVak.IsEmpty && _tourOpnieuwVak.Contains(p);
            if (ht2 != _tourOpnieuwHover) { _tourOpnieuwHover = ht2; wijzig = true; }
            bool hVerleng = !_verlengVak.IsEmpty && _verlengVak.Contains(p);
            if (hVerleng != _verlengHover)
            {
                _verlengHover = hVerleng;
                wijzig = true;
            }
            bool hli = !_licInvoerVak.IsEmpty && _licInvoerVak.Contains(p);
            if (hli != _licInvoerHover)
            {
                _licInvoerHover = hli;
                wijzig = true;
            }
            // Hand cursor over anything clickable.
            Cursor = (hh || ho || !string.IsNullOrEmpty(th) || ht2 || hVerleng || hli
                    || hb || hs || _onbTerugHover || nChip >= 0 || nRij >= 0 || hGeenOnb || odH != "" || odR != ""
                    || HuidigeTegel(p) != null || HuidigeInfoLink(p) != null
                    || HuidigeVideoLink(p) != null
                    || HuidigeKnop(p) != null)
                ? Cursors.Hand : Cursors.Default;
            // The tooltip follows any card, info cards included.
            ZetTegelTip(HuidigeTegelOnder(p));
            if (wijzig)
                Invalidate();
        }

        private void ZetTegelTip(Tegel t)
        {
            // Cards without NootKey count as no card, which clears the tooltip. The tooltip is
            // attached to the form itself, so its text changes as the pointer moves between cards.
            if (t != null && string.IsNullOrEmpty(t.NootKey))
                t = null;
            if (ReferenceEquals(t, _tipTegel))
                return;
            _tipTegel = t;
            if (_tegelTip == null)
                _tegelTip = new ToolTip { InitialDelay = 400, AutoPopDelay = 10000, ReshowDelay = 200 };
            _tegelTip.SetToolTip(this, t == null ? "" : Tekst(t.NootKey));
        }

        private Tegel HuidigeTegelOnder(Point p)
        {
            // Includes info cards, unlike HuidigeTegel.
            foreach (Groep gr in _groepen)
                foreach (Tegel t in gr.Tegels)
                    if (t.Vak.Contains(p))
                        return t;
            return null;
        }

        private void WisHover()
        {
            // On leaving the form, only card hovers and Help are cleared; other hover states
            // update on the next mouse move.
            foreach (Groep gr in _groepen)
                foreach (Tegel t in gr.Tegels)
                {
                    t.Hover = false;
                    t.KnopHover = false;
                    t.InfoHover = false;
                    t.VideoHover = false;
                }
            _helpHover = false;
            Invalidate();
        }

        private Tegel HuidigeInfoLink(Point p)
        {
            foreach (Groep gr in _groepen)
                foreach (Tegel t in gr.Tegels)
                    if (!t.InfoVak.IsEmpty && t.InfoVak.Contains(p))
                        return t;
            return null;
        }

        private Tegel HuidigeVideoLink(Point p)
        {
            foreach (Groep gr in _groepen)
                foreach (Tegel t in gr.Tegels)
                    if (!t.VideoVak.IsEmpty && t.VideoVak.Contains(p))
                        return t;
            return null;
        }

        private Tegel HuidigeKnop(Point p)
        {
            foreach (Groep gr in _groepen)
                foreach (Tegel t in gr.Tegels)
                    if (!string.IsNullOrEmpty(t.Aanbod) && t.KnopVak.Contains(p))
                        return t;
            return null;
        }

        private Tegel HuidigeTegel(Point p)
        {
            foreach (Groep gr in _groepen)
                foreach (Tegel t in gr.Tegels)
                    if (!t.Info && t.Vak.Contains(p))
                        return t;
            return null;
        }

        private void OnMouseClick(object zender, MouseEventArgs e)
        {
            Point p = e.Location;
            // Tested in order: banner close and banner button, tour controls, tour restart,
            // onboarding panel, Help, reopen onboarding, renew, licence entry, card links, offer
            // button, then the card itself. The first match handles the click.
            if ((_bannerServer != null || _bannerMail) && _bannerSluitVak.Contains(p))
            {
                AanbodWegklikken();
                return;
            }
            if ((_bannerServer != null || _bannerMail) && _bannerKnopVak.Contains(p))
            {
                if (_bannerServer != null)
                {
                    ServerAanbod(_bannerServer);
                    HerbouwScherm();
                }
                else
                    AanbodVragen();
                return;
            }
            if (_tourStap >= 0)
            {
                // Tour buttons are found through _tourHover, not by testing the point again.
                switch (_tourHover)
                {
                    case "actie":
                        // The action opens the program for the current step without closing the
                        // dashboard.
                        if (_tourStap == 0)
                            Start("IxveNo.exe", "", false);
                        else if (_tourStap == 1)
                            Start("RensaRio.exe", "", false);
                        else
                            Start("EvrizaSignatureTool.exe", "", false);
                        return;
                    case "actie2":
                        Start("BeldeTix.exe", "", false);
                        return;
                    case "vorige":
                        TourNaar(_tourStap - 1);
                        return;
                    case "overslaan":
                        TourEinde(false);
                        return;
                    case "volgende":
                        if (_tourStap < TOUR_STAPPEN - 1)
                            TourNaar(_tourStap + 1);
                        else
                            TourEinde(true);
                        return;
                }
            }
            if (!_tourOpnieuwVak.IsEmpty && _tourOpnieuwVak.Contains(p))
            {
                // Scrolls to the top, so the tour card placed above the cards is visible.
                AutoScrollPosition = Point.Empty;
                _tourTellen = false;
                TourNaar(0);
                return;
            }
            if (_onbActief && _tourStap < 0)
            {
                // The back link clears the goal, so the rebuild shows the chooser.
                if (!_onbTerugVak.IsEmpty && _onbTerugVak.Contains(p))
                {
                    // Doel herzien.
                    try { FB.winivar("Onboarding", "Doel", ""); }
                    catch { }
                    ObneVio.AanbodOphalen.Onboarding("doel_herzien");
                    HerbouwScherm();
                    return;
                }
                // Closing sets Weg and clears Heropend, so later OnbBepaal calls keep the panel
                // off.
                if (_onbSluitVak.Contains(p))
                {
                    // Onboarding weggeklikt.
                    try
                    {
                        FB.winivar("Onboarding", "Weg", "1");
                        FB.winivar("Onboarding", "Heropend", "0");
                    }
                    catch { }
                    ObneVio.AanbodOphalen.Onboarding("weg");
                    HerbouwScherm();
                    return;
                }
                if (_onbDoel == "")
                {
                    // Chip index i matches OnbDoelen()[i], since the chips were drawn from the
                    // same filtered list.
                    string[] keuzes = OnbDoelen();
                    for (int i = 0; i < keuzes.Length; i++)
                        if (_onbChipVak[i].Contains(p))
                        {
                            KiesDoel(keuzes[i]);
                            return;
                        }
                }
                else
                {
                    foreach (OnbStap st in _onbStappen)
                    {
                        if (!st.KnopVak.IsEmpty && st.KnopVak.Contains(p))
                        {
                            ObneVio.AanbodOphalen.Onboarding("stap_" + st.Kort);
                            // SendReady steps first need SendReady on this licence. If it is not
                            // there, SendReadyVoorStap must turn it on, or the click ends here.
                            if (st.Exe == "Evriza_SendReady.exe")
                            {
                                bool sendReady = false;
                                try { sendReady = SendReadyToegestaan(); } catch { }
                                // SendReady nog niet op deze licentie: via het dialoog proberen / aanvragen
                                if (!sendReady && !SendReadyVoorStap()) return;
                            }
                            // Stappen met uitlegvenster: starten met een melding, zodat
                            // stilte na de klik niet de enige reactie is.
                            if (st.Uitlegvenster
                                    && File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, st.Exe)))
                            {
                                // Wait messages are shown for the letterhead tour and for other
                                // letterhead-program steps. Other steps with an explanation window
                                // start through Startstap without one.
                                string wacht = st.Kort == "rlh"
                                    ? Tekst2("DASHB_ONB_WACHT_RLH", "Even geduld: we zetten de demoset klaar en openen Briefpapiersets.")
                                    : st.Exe == "RensaRio.exe" ? Tekst2("DASHB_ONB_WACHT_SETS", "Even geduld: Briefpapiersets wordt geopend.")
                                    : "";
                                if (wacht != "")
                                    Startstap.StartMetMelding(this, st.Exe, st.Kort, st.Args, wacht);
                                else
                                    Startstap.Start(st.Exe, st.Kort, st.Args);
                            }
                            else
                                Start(st.Exe, st.Args, false);
                            return;
                        }
                        if (!st.LinkVak.IsEmpty && st.LinkVak.Contains(p))
                        {
                            try { FB.Start_url(OnbLinkUrl(st)); }
                            catch { }
                            return;
                        }
                        if (!st.LaterVak.IsEmpty && st.LaterVak.Contains(p))
                        {
                            OnbUitstellen(st.Kort);
                            return;
                        }
                        if (st.RijVak.Contains(p))
                        {
                            // Clicking the open row folds it shut (empty string); clicking another
                            // row opens that row instead. ZetMaat follows because the panel height
                            // changes.
                            _onbOpenKort = st.Kort == _onbOpenKort ? "" : st.Kort;
                            _onbOpenWasKlaar = st.Klaar && _onbOpenKort != "";
                            ZetMaat();
                            Invalidate();
                            return;
                        }
                    }
                }
            }
            if (_helpVak.Contains(p))
            {
                try { FB.Start_url(FB.trkw("DASHB_FAQURL")); }
                catch { }
                return;
            }
            // Reopening sets Heropend, so a finished goal is shown instead of being closed.
            if (!_onbOpnieuwVak.IsEmpty && _onbOpnieuwVak.Contains(p))
            {
                // Onboarding opnieuw openen.
                try
                {
                    FB.winivar("Onboarding", "Weg", "0");
                    FB.winivar("Onboarding", "Heropend", "1");
                }
                catch { }
                ObneVio.AanbodOphalen.Onboarding("heropend");
                HerbouwScherm();
                return;
            }
            if (!_verlengVak.IsEmpty && _verlengVak.Contains(p))
            {
                string adres = "";
                try { adres = Vervaldatum.VerlengUrl(); }
                catch { }
                // The licence id and install id are appended as query parameters, with "?" before
                // the first one and "&" after that. A failure while adding them still opens the
                // base address.
                if (adres != "")
                {
                    try
                    {
                        // Licentie en installatie meegeven.
                        string lic = FB.Linivar_hash("LicProc", "LicenseID", "", "LicID");
                        if (lic != "")
                            adres = adres + (adres.Contains("?") ? "&" : "?") + "lic=" + Uri.EscapeDataString(lic);
                        adres = adres + (adres.Contains("?") ? "&" : "?") + "i=" + Uri.EscapeDataString(Aanbod.InstallId());
                    }
                    catch { }
                    try { FB.Start_url(adres); } catch { }
                }
                return;
            }
            if (!_licInvoerVak.IsEmpty && _licInvoerVak.Contains(p))
            {
                LicentieInvoeren();
                return;
            }
            Tegel li = HuidigeInfoLink(p);
            if (li != null)
            {
                try { FB.Start_url(li.InfoUrl); }
                catch { }
                return;
            }
            Tegel lv = HuidigeVideoLink(p);
            if (lv != null)
            {
                try { FB.Start_url(lv.VideoUrl); }
                catch { }
                return;
            }
            // Offer button: a server offer, a mail request, or a trial or seat activation.
            Tegel kn = HuidigeKnop(p);
            if (kn != null)
            {
                if (kn.Server != null)
                {
                    ServerAanbod(kn.Server);
                    return;
                }
                if (kn.Aanbod == "mail")
                {
                    AanbodVragen();
                    return;
                }
                ProefActiveren(kn);
                return;
            }
            // A plain card click starts its program, and may close the dashboard depending on the
            // checkbox.
            Tegel t = HuidigeTegel(p);
            if (t != null)
                Start(t.Exe);
        }

        /// <summary>Het bord wegklikken: voor deze sessie weg.</summary>
        private void AanbodWegklikken()
        {
            // Only server offers report the dismissal. The static flag hides both banner kinds for
            // the rest of the process.
            if (_bannerServer != null)
            {
                try { AanbodOphalen.Gebeurtenis(_bannerServer.Id, "weggeklikt"); }
                catch { }
            }
            _aanbodAf = true;
            HerbouwScherm();
        }

        /// <summary>Vraag om het mailadres voor de gids.</summary>
        private void AanbodVragen()
        {
            // The banner counts as answered whatever the dialog result. The guide URL only opens
            // after a successful save, and only when it starts with http.
            using (AanbodForm frm = new AanbodForm())
            {
                DialogResult antw = frm.ShowDialog(this);
                _aanbodAf = true;
                if (frm.NooitMeer)
                {
                    try { Aanbod.NooitMeer(); }
                    catch { }
                }
                if (antw == DialogResult.OK)
                {
                    bool gestuurd = false;
                    try { gestuurd = Aanbod.Bewaar(frm.Email, frm.Toestemming); }
                    catch { }
                    if (gestuurd)
                    {
                        string url = FB.trkw("AANBOD_GIDS_URL");
                        if (!string.IsNullOrEmpty(url) && url != "*" && url.StartsWith("http"))
                        {
                            // de gids openen
                            try { FB.Start_url(url); }
                            catch { }
                        }
                        MessageBox.Show(this, Tekst2("AANBOD_DANK", "Dank je - je hoort van ons."), Merknaam(),
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                HerbouwScherm(); // de tegel verdwijnt na het klikken, ook zonder e-mail
            }
        }

        /// <summary>Tegels, strook en titel opnieuw opbouwen.</summary>
        private void HerbouwScherm()
        {
            // Clearing is needed because BouwTegels only appends. The title is set again because
            // the product name depends on the licence.
            _groepen.Clear();
            BouwTegels();
            Text = Merknaam() + "  " + FB.trkw("titdashb");
            ZetMaat();
            Invalidate();
        }

        private void ServerAanbod(AanbodInfo a)
        {
            // Klik op de knop.
            try { AanbodOphalen.Gebeurtenis(a.Id, "geklikt"); }
            catch { }
            // Prijs/code hebben geen invoerveld: de klik opent de site en sluit het aanbod af.
            if (a.Soort == "prijs" || a.Soort == "code")
            {
                if (a.Url != "")
                {
                    try { FB.Start_url(a.Url); }
                    catch { }
                }
                // The offer counts as done even when there is no URL to open.
                _aanbodAf = true;
                return;
            }
            using (AanbodForm frm = new AanbodForm(a.Titel, a.Tekst))
            {
                DialogResult antw = frm.ShowDialog(this);
                // The offer is done whatever the answer. "Never again" also sends a rejection
                // event for this offer.
                _aanbodAf = true;
                if (frm.NooitMeer)
                {
                    try { Aanbod.NooitMeer(); }
                    catch { }
                    // "Nooit meer": het aanbod afwijzen.
                    try { AanbodOphalen.Gebeurtenis(a.Id, "afgewezen"); }
                    catch { }
                }
                if (antw == DialogResult.OK)
                {
                    bool gestuurd = false;
                    try { gestuurd = Aanbod.BewaarNaar(a.AanmeldUrl, frm.Email, frm.Toestemming); }
                    catch { }
                    if (gestuurd)
                    {
                        // Zonder wachtrij komt de sleutel meteen.
                        bool zometeen = false;
                        // An empty Wachtrij setting means no queue, so the thank-you message says
                        // the key is on its way.
                        try { zometeen = FB.linivar("Aanbod", "Wachtrij", "") == ""; }
                        catch { }
                        MessageBox.Show(this,
                            zometeen ? Tekst2("AANBOD_SLEUTEL_KOMT", "Dank je - de sleutel staat zo in je mail.") : Tekst2("AANBOD_DANK", "Dank je - je hoort van ons."),
                            Merknaam(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                HerbouwScherm();
            }
        }

        private void ProefActiveren(Tegel t)
        {
            // Seat offers only take a seat. Other offers are confirmed first, then the user
            // chooses; Confirm tries a server trial, which on success sets the approval goal. A
            // failed server trial shows its message and, like the other choice, ends on the send
            // goal.
            if (t.Aanbod == "plek")
            {
                PlekNemen();
                return;
            }
            if (!AanbodAanzetten(t.Aanbod))
                return;
            if (Proefkeuze.Toon(this) == Proefkeuze.Keuze.Confirm)
            {
                string mis;
                if (FB.ServerProefStarten(out mis))
                {
                    // The licence changed, so the cache is dropped before the goal rebuild.
                    _sendReady = null;
                    KiesDoel("akk");
                    return;
                }
                if (!string.IsNullOrEmpty(mis))
                    MessageBox.Show(this, mis, Merknaam(),	MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            KiesDoel("send");
        }

        private bool SendReadyVoorStap()
        {
            // The offer code doubles as the result. Empty means nothing can be activated: the
            // seats-full or not-active text is shown, and the step does not start.
            string mislukt = "";
            try { mislukt = FB.SendReadyAanbod(); }
            catch { }
            if (mislukt == "")
            {
                MessageBox.Show(this,	EvrizaCloudLicense.SendReadyPlekkenVol() ? FB.SendReadyPlekVolTekst() : Tekst2("DASHB_SR_NIETACTIEF", "Apart product - niet actief op deze installatie"),
                    Merknaam(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return AanbodAanzetten(mislukt);
        }

        private bool AanbodAanzetten(string aanbod)
        {
            // Seat offers are taken without a question; a failure shows the message and rebuilds.
            // Other codes ask with OK/Cancel, and "30" gets the 30-day text.
            if (aanbod == "plek")
            {
                string mislukt = "";
                bool gelukt = false;
                try { gelukt = FB.SendReadyPlekNemen(out mislukt); }
                catch (Exception ex) { mislukt = ex.Message; }
                if (!gelukt)
                {
                    MessageBox.Show(this, string.IsNullOrEmpty(mislukt) ? Tekst2("DASHB_SR_FAIL", "De proef kon niet worden gestart.") : mislukt,
                        Merknaam(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    HerbouwScherm();
                    return false;
                }
                _sendReady = null;
                try { FB.Get_license_info(); }
                catch { }
                HerbouwScherm();
                return true;
            }
            string vraag = aanbod == "30"
                ? Tekst2("DASHB_SR_VRAAG30", "Evriza SendReady is een apart product en geen onderdeel van PDF Creator. Dit eenmalige aanbod hoort bij je PDF Creator-licentie.\n\nWil je de proefperiode van 30 dagen nu starten? Na afloop stopt SendReady vanzelf; PDF Creator blijft gewoon werken.")
                : Tekst2("DASHB_SR_VRAAG14", "Evriza SendReady is een apart product en geen onderdeel van PDF Creator.\n\nWil je SendReady laten meelopen met je proefperiode?");
            DialogResult ja = MessageBox.Show(this, vraag, Merknaam(),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (ja != DialogResult.OK)
                return false;
            string fout = "";
            bool aan = false;
            try { aan = FB.SendReadyAanbodActiveer(out fout); }
            catch (Exception ex) { fout = ex.Message; }
            if (!aan)
            {
                MessageBox.Show(this, string.IsNullOrEmpty(fout) ? Tekst2("DASHB_SR_FAIL", "De proef kon niet worden gestart.") : fout,
                    Merknaam(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // On success the cache is dropped, the licence reloaded and the screen rebuilt; true
            // lets the caller continue.
            _sendReady = null;
            try { FB.Get_license_info(); }
            catch { }
            HerbouwScherm();
            return true;
        }

        /// <summary>SendReady-knop in de kaart: een vrije plek van de licentie nemen.</summary>
        private void PlekNemen()
        {
            // After taking a seat, the conf or akk goal is kept; any other goal moves to send.
            string mislukt = "";
            bool gelukt = false;
            try { gelukt = FB.SendReadyPlekNemen(out mislukt); }
            catch (Exception ex) { mislukt = ex.Message; }
            if (!gelukt)
            {
                MessageBox.Show(this, string.IsNullOrEmpty(mislukt) ? Tekst2("DASHB_SR_FAIL", "De proef kon niet worden gestart.") : mislukt,
                    Merknaam(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                HerbouwScherm();
                return;
            }
            _sendReady = null;
            MessageBox.Show(this,
                Tekst2("DASHB_SR_PLEK_GELUKT", "Je hebt nu een SendReady-plek. SendReady werkt meteen op deze pc."),
                Merknaam(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            KiesDoel(_onbDoel == "conf" || _onbDoel == "akk" ? _onbDoel : "send");
        }

        /// <summary>Licentie invoeren met het licentieprogramma; na afloop de licentieregel vernieuwen.</summary>
        private void LicentieInvoeren()
        {
            // A missing program goes through Start, which reports it. Otherwise the program gets
            // the /invoeren argument, and the dashboard refreshes when it exits.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evriza_License.exe");
            if (!File.Exists(exe))
            {
                Start("Evriza_License.exe", "", true);
                return;
            }
            try
            {
                Process p = Process.Start(exe, "/invoeren");
                if (p == null) return;
                p.EnableRaisingEvents = true;
                // Exited is raised on a worker thread, so the refresh is marshalled back to the UI
                // thread with BeginInvoke.
                p.Exited += (a, c) =>
                {
                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            try { FB.Get_license_info(); }
                            catch { }
                            LicentieBijwerken();
                            HerbouwScherm();
                        }));
                    }
                    catch { }
                };
            }
            catch (Exception err)
            {
                MessageBox.Show(this, err.Message, "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Start(string exe, string args = "", bool sluiten = true)
        {
            // Programs are looked up next to the application. A missing file only shows a message.
            string pad = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            if (!File.Exists(pad))
            {
                MessageBox.Show(this, exe + Environment.NewLine + Environment.NewLine + FB.trkw("DASHB_NOTFOUND"),
                    "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                if (string.IsNullOrEmpty(args))
                    Process.Start(pad);
                else
                    Process.Start(pad, args);
            }
            catch (Exception err)
            {
                MessageBox.Show(this, err.Message, "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Closes only when the caller allows it and the checkbox is ticked; the tour buttons
            // and the onboarding steps started through Start pass false.
            if (sluiten && _chkSluiten.Checked)
                Close();
        }

        private void OnFormClosing(object zender, FormClosingEventArgs e)
        {
            try
            {
                // Errors while saving are ignored, so closing goes on.
                FB.IniFile(null);
                FB.winivar("DashBoard", "Exit", _chkSluiten.Checked ? "1" : "0");
                FB.form_locatie_save(this, "DashBoard");
            }
            catch { }
        }
    }
}
