/*
 * Installeer hooks both unhandled-exception events once, and both route to Toon, which records the
 * error with Logboek and then either writes one line to stderr or shows a dialog. The dialog comes
 * from ToonVenster, with a plain MessageBox if that fails. Zin turns the exception type into a
 * user-facing sentence through Teksten. Techniek builds the full technical text that the log, the
 * details box, the clipboard and Foutmelding.Verstuur share. The static fields _programma and
 * _metVenster are set by the first Installeer call and read by every later report.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ObneVio
{
    /// <summary>
    /// Vangt fouten op die de programma's zelf niet hebben afgehandeld (Application.ThreadException en
    /// AppDomain.UnhandledException), schrijft ze in een logboek en toont een begrijpelijke melding.
    /// Zonder venster gaat een korte regel naar stderr.
    /// </summary>
    public static class Foutvanger
    {
        /// <summary>
        /// Makes installation one-time: any later Installeer call is ignored, even one with a
        /// different name or a different metVenster, so handlers are never attached twice.
        /// </summary>
        static bool _actief;
        /// <summary>
        /// Guards against nested reports. It is a plain flag that Toon sets and clears. An
        /// exception that arrives while it is set is dropped before Logboek, so it is not logged
        /// either.
        /// </summary>
        static bool _bezig;
        static string _programma = "Evriza";
        /// <summary>
        /// Stays true unless Installeer is called with false.
        /// </summary>
        static bool _metVenster = true;

        /// <param name="programma">De naam die in de melding staat, het logboek en de titel van het venster.</param>
        public static void Installeer(string programma)
        {
            // The one-argument overload always reports in a window.
            Installeer(programma, true);
        }

        /// <param name="metVenster">
        /// false voor een programma zonder scherm: de melding gaat dan naar stderr.
        /// </param>
        public static void Installeer(string programma, bool metVenster)
        {
            if (_actief) return;
            _actief = true;
            _metVenster = metVenster;
            // A null or empty name keeps the default, so the log name and the window title are
            // never empty.
            if (!string.IsNullOrEmpty(programma)) _programma = programma;

            // With CatchException, exceptions on UI threads go to ThreadException instead of
            // ending the process. Windows Forms refuses this call once windows already exist. The
            // catch ignores that, and the mode then stays whatever it was.
            try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); }
            catch (Exception) { }

            Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e)
            {
                // The application keeps running after a ThreadException, so this is reported as
                // non-fatal and the close button reads "Verdergaan".
                Toon(e.Exception, false);
            };

            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
            {
                // ExceptionObject need not be an Exception. The cast then gives null, and Toon
                // returns without doing anything. Reporting here cannot stop the runtime from
                // ending the process afterwards.
                Toon(e.ExceptionObject as Exception, true);
            };
        }

        public static string LogPad
        {
            get
            {
                // Built again on each call, so the path follows whatever _programma is at that
                // moment.
                string map = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");
                // For example, the name "Mijn Programma!" gives the file name
                // "fout-Mijn_Programma_.log".
                return Path.Combine(map, "fout-" + Veilig(_programma) + ".log");
            }
        }

        static string Veilig(string s)
        {
            var sb = new StringBuilder();
            // Each character that is not a letter, digit, underscore or hyphen becomes an
            // underscore, so the length is unchanged. Only null or empty input reaches the
            // fallback.
            foreach (char c in s ?? "")
                sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            return sb.Length == 0 ? "Evriza" : sb.ToString();
        }

        static void Toon(Exception ex, bool fataal)
        {
            if (ex == null) return;
            if (_bezig) return;       // geen tweede melding terwijl er al een getoond wordt
            _bezig = true;
            try
            {
                // Logging comes before any UI, so the error is still recorded if the window fails,
                // and also in stderr mode.
                Logboek(ex, fataal);

                if (!_metVenster)
                {
                    // Stderr gets only the type name and the message, without the stack trace; the
                    // log file has the full details.
                    try { Console.Error.WriteLine(_programma + ": " + ex.GetType().Name + " - " + ex.Message); }
                    catch (Exception) { }
                    return;
                }

                try { ToonVenster(ex, fataal); }
                catch (Exception)
                {
                    // Lukt het eigen venster niet, dan een eenvoudige MessageBox.
                    try { MessageBox.Show(Zin(ex), _programma, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    catch (Exception) { }
                }
            }
            finally { _bezig = false; }
        }

        static void Logboek(Exception ex, bool fataal)
        {
            try
            {
                string pad = LogPad;
                Directory.CreateDirectory(Path.GetDirectoryName(pad));

                // Een logboek groter dan 256 kB wordt eerst weggegooid.
                try
                {
                    // A log over 262144 bytes is deleted whole, with no backup. The check runs
                    // before the append, so the file can exceed the limit by one entry until the
                    // next report.
                    if (File.Exists(pad) && new FileInfo(pad).Length > 256L * 1024L) File.Delete(pad);
                }
                catch (Exception) { }

                // Each entry is a timestamp line with the program name and an optional "(fataal)",
                // then the Techniek text, then a dashed separator line.
                File.AppendAllText(pad,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + _programma + (fataal ? "  (fataal)" : "") + Environment.NewLine
                    + Techniek(ex) + Environment.NewLine
                    + "----------------------------------------" + Environment.NewLine);
            }
            catch (Exception) { /* logboek schrijven lukt niet; de melding komt toch */ }
        }

        // ---- de begrijpelijke regel ------------------------------------------------------
        // Per soort fout een tekst waar de gebruiker iets mee kan; de rest krijgt de algemene tekst.

        static string Zin(Exception ex)
        {
            // The order matters: FileNotFoundException and DirectoryNotFoundException derive from
            // IOException, so they must be tested before the general IOException check further
            // down.
            var weg = ex as FileNotFoundException;
            if (weg != null)
                return string.Format(T("FOUTBESTANDWEG", "Een bestand dat {0} nodig heeft is er niet (meer):\n{1}\n\nMeestal lost het zich op door de handeling opnieuw te doen; het bestand wordt dan opnieuw aangemaakt."), _programma, weg.FileName ?? "");

            if (ex is DirectoryNotFoundException)
                return T("FOUTMAPWEG", "Een map die dit programma nodig heeft bestaat niet (meer). Controleer of de schijf of netwerkmap bereikbaar is.");

            if (ex is UnauthorizedAccessException)
                return T("FOUTGEENRECHT", "Dit programma mag het bestand of de map niet gebruiken. Vaak staat het bestand nog open in een ander programma, of ontbreken de rechten.");

            var io = ex as IOException;
            if (io != null)
                return T("FOUTBESTANDBEZET", "Het bestand kon niet gelezen of geschreven worden. Waarschijnlijk is het nog open in een ander programma.");

            if (ex is OutOfMemoryException)
                return T("FOUTGEHEUGEN", "Er is te weinig geheugen om deze taak af te maken. Sluit andere programma's en probeer het opnieuw.");

            // Any other exception type gets this general sentence with the program name.
            return string.Format(T("FOUTALGEMEEN", "Er is iets misgegaan in {0}. De handeling is niet afgemaakt.\n\nMeestal kunt u gewoon verdergaan; lukt dat niet, sluit het programma dan en start het opnieuw."), _programma);
        }

        static string T(string sleutel, string terugval) { return Teksten.T(sleutel, terugval); }

        static string Techniek(Exception ex)
        {
            var sb = new StringBuilder();
            // Walks the InnerException chain from the outermost exception inward, writing the full
            // type name, the message and, when present, the stack trace of each one.
            for (Exception huidig = ex; huidig != null; huidig = huidig.InnerException)
            {
                sb.AppendLine(huidig.GetType().FullName + ": " + huidig.Message);
                if (!string.IsNullOrEmpty(huidig.StackTrace)) sb.AppendLine(huidig.StackTrace);
            }
            return sb.ToString();
        }

        static void ToonVenster(Exception ex, bool fataal)
        {
            string zin = Zin(ex);
            string techniek = Techniek(ex);

            // The using block disposes the form and its controls once ShowDialog returns.
            using (var venster = new Form())
            {
                venster.Text = _programma;
                venster.FormBorderStyle = FormBorderStyle.FixedDialog;
                venster.MaximizeBox = venster.MinimizeBox = false;
                venster.ShowInTaskbar = true;
                venster.StartPosition = FormStartPosition.CenterScreen;
                venster.TopMost = true;
                venster.ClientSize = new Size(520, 210);

                var waarschuwing = new PictureBox();
                waarschuwing.Image = SystemIcons.Warning.ToBitmap();
                waarschuwing.SizeMode = PictureBoxSizeMode.CenterImage;
                waarschuwing.SetBounds(16, 18, 40, 40);

                var tekst = new Label();
                tekst.Text = zin;
                tekst.SetBounds(64, 16, 440, 96);

                var waar = new Label();
                waar.ForeColor = SystemColors.GrayText;
                waar.Text = T("FOUTLOGREGEL", "Bijzonderheden zijn vastgelegd in:") + " " + LogPad;
                waar.AutoEllipsis = true;
                waar.SetBounds(64, 116, 440, 30);

                var details = new Button();
                details.Text = T("FOUTDETAILS", "Details");
                details.SetBounds(16, 162, 110, 28);

                var kopieer = new Button();
                kopieer.Text = T("FOUTKOPIEER", "Kopiëren");
                kopieer.SetBounds(134, 162, 110, 28);
                // Copies the program name and the technical text. Clipboard errors are ignored so
                // the dialog stays usable.
                kopieer.Click += delegate { try { Clipboard.SetText(_programma + Environment.NewLine + techniek); } catch (Exception) { } };

                var stuur = new Button();
                stuur.Text = T("FOUTVERSTUUR", "Naar Evriza sturen");
                stuur.SetBounds(252, 162, 144, 28);
                new ToolTip().SetToolTip(stuur, T("FOUTVERSTUURUITLEG", "Stuurt de technische foutmelding en de programmaversie naar Evriza. Geen documenten, namen, e-mailadressen of licentiesleutel."));
                stuur.Click += delegate
                {
                    // Sending runs synchronously on the UI thread. The button is re-enabled only
                    // after a failure, so a successful report can be sent only once per dialog.
                    stuur.Enabled = false;
                    string kenmerk;
                    bool gelukt = Foutmelding.Verstuur(_programma, ex, techniek, out kenmerk);
                    waar.Text = gelukt ? string.Format(T("FOUTVERSTUURD", "Verstuurd, dank u. Kenmerk: {0}"), kenmerk) : T("FOUTNIETVERSTUURD", "Versturen lukte niet; de melding staat in het logboek.");
                    if (!gelukt) stuur.Enabled = true;
                };

                var sluit = new Button();
                sluit.Text = fataal ? T("FOUTAFSLUITEN", "Afsluiten") : T("FOUTVERDER", "Verdergaan");
                sluit.SetBounds(404, 162, 100, 28);
                sluit.Click += delegate { venster.Close(); };

                var vak = new TextBox();
                vak.Multiline = true;
                vak.ReadOnly = true;
                vak.ScrollBars = ScrollBars.Vertical;
                vak.Font = new Font(FontFamily.GenericMonospace, 8f);
                vak.Text = techniek.Replace("\n", Environment.NewLine);
                // The box sits below the buttons, which run from y 162 to 190. The expanded height
                // is 200 + 180 + 16 margin = 396.
                vak.SetBounds(16, 200, 488, 180);
                vak.Visible = false;

                details.Click += delegate
                {
                    vak.Visible = !vak.Visible;
                    // The window toggles between 210 and 396 high, so each click either shows or
                    // hides the details.
                    venster.ClientSize = new Size(520, vak.Visible ? 396 : 210);

                    if (vak.Visible)
                    {
                        // The buttons keep y 162 in both states; only the box below them appears
                        // or disappears.
                        details.Top = kopieer.Top = stuur.Top = sluit.Top = 162;
                        vak.BringToFront();
                    }
                };

                venster.Controls.AddRange(new Control[] { waarschuwing, tekst, waar, details, kopieer, stuur, sluit, vak });
                // Enter and Escape both close the dialog through the same button.
                venster.AcceptButton = sluit;
                venster.CancelButton = sluit;

                // The dialog is modal, so Toon, and the thread that raised the error, wait until
                // the user closes it.
                venster.ShowDialog();
            }
        }
    }
}
