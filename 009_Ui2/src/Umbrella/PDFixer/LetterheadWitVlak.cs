using Microsoft.Win32;
using System;
using System.Drawing;
using System.Windows.Forms;
using RensaRio;

namespace PDFixer
{
    /// <summary>
    /// Het weghalen van witte vlakken die het briefpapier bedekken: de schakelaars die
    /// bepalen of het mag, en de meldingen aan de gebruiker als het gebeurd is.
    /// </summary>
    static class WitVlakMelding
    {
        public const string SCHAKELAAR = "LetterheadWhiteFix";
        const string OPTIES_KEY = @"Software\Evriza PDF Creator (Settings)\fabreasy\Opties";

        /// <summary>De tekst van de laatst getoonde afbeeldingsmelding.</summary>
        public static string LaatsteAfbeeldingMelding;

        /// <summary>
        /// De gecombineerde vraag van alle lagen: eerst het beleid, dan de set,
        /// en zonder set de beginstand van de suite.
        /// </summary>
        public static bool MagWeghalen(LetterheadSet set)
        {
            // The policy switch overrides everything: when it is off, neither the set nor the
            // suite default can turn the correction on.
            if (!Beleid) return false;
            if (set == null) return SuiteBeginstand;
            return set.WitVlakWeg;
        }

        /// <summary>
        /// Wat de suite zelf als beginstand heeft. Alleen een opgeslagen "0" zet de
        /// correctie uit; ontbreekt de waarde of is het register niet te lezen, dan is ze aan.
        /// </summary>
        public static bool SuiteBeginstand
        {
            get
            {
                try
                {
                    using (RegistryKey opties = Registry.CurrentUser.OpenSubKey(OPTIES_KEY))
                    {
                        object ruw = opties != null ? opties.GetValue("WhiteFix") : null;
                        // Only a value that reads as "0" turns the correction off. That covers
                        // both a string "0" and a numeric 0.
                        if (ruw != null) return Convert.ToString(ruw) != "0";
                    }
                }
                catch (Exception) { }
                return true;
            }
        }

        /// <summary>De schakelaar die de correctie in zijn geheel toestaat; standaard aan.</summary>
        public static bool Beleid
        {
            get { return RegConfig.ReadSwitch(SCHAKELAAR, true); }
        }

        static string T(string key, string fallback)
        {
            string s = Lang.Get(key);
            return string.IsNullOrEmpty(s) ? fallback : s;
        }

        /// <summary>
        /// Meld in één ballon op hoeveel pagina's een wit vlak is weggehaald.
        /// </summary>
        public static void Toon(Form eigenaar, int paginas)
        {
            // Zero or a negative count shows no balloon.
            if (paginas <= 0) return;
            string titel = T("lh_auto_tip_title", "Witte achtergrond verwijderd");
            string tekst = paginas == 1
                ? T("lh_auto_tip_one", "Een wit vlak bedekte het briefpapier. Het is weggehaald, zodat het briefpapier zichtbaar wordt. Klik voor meer info.")
                : string.Format(T("lh_auto_tip_many", "Op {0} pagina's bedekte een wit vlak het briefpapier. Die zijn weggehaald, zodat het briefpapier zichtbaar wordt. Klik voor meer info."), paginas);
            try { ToonBallon(eigenaar, titel, tekst); }
            catch { }
        }

        /// <summary>
        /// Meld een afbeelding onder de tekst: bij een scan dat hij erachter wegvalt,
        /// anders dat het wit dat hem bedekte is weggehaald.
        /// </summary>
        public static void ToonAfbeelding(Form eigenaar, int witWeg, int opScan)
        {
            string titel = T("ui2_afb_onder_titel", "Afbeelding onder de tekst");
            // A scan wins: whenever opScan is above zero, the scan text is shown.
            string tekst = opScan > 0
                ? T("ui2_afb_onder_scan", "Deze pagina is een scan: een afbeelding onder de tekst valt erachter weg. Leg hem boven de tekst met de laagknop.")
                : T("ui2_afb_onder_witweg", "Een wit vlak dekte de afbeelding onder de tekst af. Het is weggehaald, zodat de afbeelding zichtbaar wordt.");
            // This is stored even when the balloon is suppressed or fails to show.
            LaatsteAfbeeldingMelding = tekst;
            try { ToonBallon(eigenaar, titel, tekst); }
            catch { }
        }

        /// <summary>
        /// Het melden zelf, via een tijdelijk pictogram in het systeemvak.
        /// </summary>
        static void ToonBallon(Form eigenaar, string titel, string tekst)
        {
            // Met PDFIXER_GEEN_BALLON=1 blijft de ballon achterwege.
            if (Environment.GetEnvironmentVariable("PDFIXER_GEEN_BALLON") == "1") return;
            NotifyIcon icoon = new NotifyIcon();
            icoon.Icon = PakIcoon(eigenaar);
            icoon.Text = "PDFixer";
            icoon.BalloonTipIcon = ToolTipIcon.Info;
            icoon.BalloonTipTitle = titel;
            icoon.BalloonTipText = tekst;
            icoon.Visible = true;

            // This is a Windows Forms timer, so it ticks on the UI thread. After 30 s it removes
            // the tray icon in case the balloon's closed event never comes.
            Timer opruimen = new Timer();
            opruimen.Interval = 30000;
            EventHandler weg = delegate
            {
                opruimen.Stop();
                opruimen.Dispose();
                icoon.Visible = false;
                icoon.Dispose();
            };
            icoon.BalloonTipClosed += weg;
            opruimen.Tick += weg;
            // Een klik op de ballon opent de uitleg.
            icoon.BalloonTipClicked += delegate { ToonInfo(eigenaar); weg(null, EventArgs.Empty); };
            opruimen.Start();
            icoon.ShowBalloonTip(10000);
        }

        /// <summary>
        /// Het pictogram van het eigen venster, anders het informatieteken.
        /// </summary>
        static Icon PakIcoon(Form eigenaar)
        {
            if (eigenaar != null && eigenaar.Icon != null) return eigenaar.Icon;
            return SystemIcons.Information;
        }

        /// <summary>
        /// De melding uitgelegd: eerst wat er gebeurt, dan dat het aan en uit kan,
        /// dan hoe het ongedaan te maken is.
        /// </summary>
        public static void ToonInfo(IWin32Window eigenaar)
        {
            string tekst = T("lh_auto_info_text", "Sommige programma's zetten een wit vlak achter de tekst van een PDF. Dat vlak dekt alles af wat eronder ligt, dus ook het briefpapier - op het scherm zie je dan alleen een witte pagina met tekst.\n\nPDFixer haalt zo'n vlak weg voordat het briefpapier eronder wordt gelegd. Dat gebeurt alleen als het vlak minstens de halve pagina bedekt, egaal wit is en het eerste is wat op de pagina getekend wordt. Tekst, afbeeldingen en opmaak blijven ongewijzigd; het originele bestand op schijf wordt niet aangeraakt.\n\nZiet het resultaat er niet goed uit? Gebruik \"Origineel herladen\" en zet de correctie uit in Evriza Setup.");

            // Buiten het hoofdvenster wordt de laatste alinea vervangen door de
            // undo-alinea, zodat ook een vertaling van de hele tekst klopt.
            if (!(eigenaar is Form1))
            {
                // The replaced part starts after the last blank line. If a translation has no
                // blank line after its first character, the text is left unchanged.
                int afscheid = tekst.LastIndexOf("\n\n");
                if (afscheid > 0)
                    tekst = tekst.Substring(0, afscheid + 2)
                          + T("lh_auto_info_undo", "Ziet het resultaat er niet goed uit? Maak het ongedaan met Ctrl+Z en zet de correctie hieronder uit.");
            }

            using (Form f = new Form())
            {
                f.Text = T("lh_auto_info_title", "Over het verwijderen van witte achtergronden");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(440, 298);

                Label basis = new Label();
                basis.Text = tekst;
                basis.SetBounds(14, 12, 412, 200);

                Label waar = new Label();
                waar.Text = T("lh_auto_where", "Aan of uit zetten doe je in Evriza Setup → Instelling verwerking, bij \"Witte achtergrond weghalen\".");
                waar.Font = new Font(f.Font, FontStyle.Bold);
                waar.SetBounds(14, 214, 412, 38);

                Button dicht = new Button();
                dicht.Text = T("lh_close", "Sluiten");
                dicht.SetBounds(326, 258, 100, 28);
                dicht.Click += delegate { f.Close(); };

                f.Controls.AddRange(new Control[] { basis, waar, dicht });
                f.AcceptButton = f.CancelButton = dicht;
                f.ShowDialog(eigenaar);
            }
        }
    }
}
