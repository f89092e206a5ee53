/*
 * Exports chosen letterhead sets to a .fabset file or to a shared company folder, and imports such
 * a file after the user picks an action for each set. Delen shows DeelVenster, which builds
 * packages with Setpakket.Verzamel and writes them with Opslaan. Inlezen opens the package and
 * builds a list of Voorstel objects. InleesVenster changes each one's Actie in place, Toepassen
 * applies them, and then a WachtwoordVenster appears for each set that still needs a password.
 * Both directions give the caller a status line, and the import also returns warnings through out
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using ObneVio;
using static ObneVio.Setpakket;

namespace RensaRio
{
    /// <summary>
    /// Deelt de briefpapiersets en neemt ze in.
    /// </summary>
    public static class Setdelen
    {
        /// <summary>
        /// Falls back to the built-in wording when Lang.Get returns null or empty, so every caption
        /// and message has text even without a translation entry.
        /// </summary>
        private static string T(string key, string fallback)
        {
            string v = Lang.Get(key);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        private static Plek Plek()
        {
            // Qualified so the call reaches the Plek type rather than this method of the same
            // name.
            return Setpakket.Plek.Hier();
        }

        /// <summary>
        /// Sets delen. Geeft de gegeven opmerking terug, of null als er niets is weggeschreven.
        /// </summary>
        public static string Delen(IWin32Window owner, string huidigeSet)
        {
            // The return value comes from Bevestiging, not from the dialog result: it is filled
            // only after a successful save, so cancelling or closing the window yields null.
            using (DeelVenster dlg = new DeelVenster(huidigeSet))
            {
                dlg.ShowDialog(owner);
                return dlg.Bevestiging;
            }
        }

        /// <summary>
        /// Leest een setbestand in en past toe wat je aanklikt.
        /// Geeft de eerste geschreven set terug, of null als er niets is ingelezen.
        /// De regel voor de hoofdmelding en de waarschuwingen komen via melding en waarschuwing terug.
        /// </summary>
        public static string Inlezen(IWin32Window owner, string pad, out string melding, out string waarschuwing)
        {
            // Both out values must be set before any return; null means there is no status line or
            // no warning.
            melding = null;
            waarschuwing = null;

            Pakket pk;
            try
            {
                // Any read or parse failure is reported here and ends the import with null before
                // anything local is touched.
                pk = Open(pad);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, string.Format(T("LH_INL_FOUT", "Dit bestand kan niet worden ingelezen: {0}"), ex.Message),
                    "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }

            Plek plek = Plek();
            // Runs before the proposals are built; any exception from it is swallowed so the
            // import still continues.
            try { LetterheadWriter.ZetStandaardOver(); } catch {}
            // Each Voorstel pairs an incoming set with its local situation, the actions allowed
            // for it (Mogelijk) and the currently chosen Actie.
            List<Voorstel> voorstel = Voorstellen(plek, pk);

            // The dialog writes the user's choices into these same Voorstel objects, so Toepassen
            // below sees them; any result other than OK aborts with nothing applied.
            using (InleesVenster dlg = new InleesVenster(pad, pk, voorstel, plek))
            {
                if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
            }

            // The Uitkomst lists drive everything below: written set names, added, updated and
            // skipped counts, sets needing a password, sets with signing switched off, and error
            // texts.
            Uitkomst u = Toepassen(plek, pk, voorstel, false);

            foreach (string nr in u.Geschreven)
            {
                // Called once per written set; each call has its own catch, so one failure does
                // not stop the calls for the remaining sets.
                try { LetterheadWriter.NaInlezen(nr); } catch {}
            }

            try
            {
                // Logging failures are swallowed so they can never turn a finished import into an
                // error.
                BriefpapierBron.Log("setbestand ingelezen: " + Path.GetFileName(pad)
                    + " (nieuw " + u.Toegevoegd.Count + ", bijgewerkt " + u.Bijgewerkt.Count
                    + ", overgeslagen " + u.Overgeslagen.Count + ")");
            }
            catch {}

            // One modal dialog per set, in list order. The user can choose Later there, which is
            // why the missing passwords are queried again further down.
            foreach (string setNaam in u.WachtwoordNodig)
            {
                using (WachtwoordVenster ww = new WachtwoordVenster(setNaam)) ww.ShowDialog(owner);
            }

            // Only added and updated sets count. For example, 2 new, 1 updated and 3 skipped gives
            // "3 set(s) ingelezen", while 0 added plus 0 updated gives the "nothing imported"
            // text.
            int aantal = u.Toegevoegd.Count + u.Bijgewerkt.Count;
            melding = aantal > 0
                ? string.Format(T("LH_INL_KLAAR", "{0} set(s) ingelezen"), aantal)
                : T("LH_INL_NIETS", "Niets ingelezen: alles stond er al.");

            // Collects independent warning paragraphs for signing, passwords and errors; each is
            // added only when its list is non-empty.
            List<string> waar = new List<string>();
            if (u.OndertekenenUit.Count > 0)
                waar.Add(string.Format(T("LH_INL_ONDERTEKENEN",
                    "Ondertekenen staat uit bij {0}: het certificaat van de afzender staat niet op deze pc. Kies je eigen certificaat bij de set."),
                    string.Join(", ", u.OndertekenenUit.ToArray())));

            // Asked after the password dialogs, so only sets for which OntbrekendWachtwoord still
            // returns a non-empty string are listed.
            List<string> nogGeen = u.WachtwoordNodig.Where(n =>
                Instellingenbestand.OntbrekendWachtwoord(plek.Tak, n).Length > 0).ToList();
            if (nogGeen.Count > 0)
                waar.Add(string.Format(T("LH_INL_WW_NOG",
                    "Nog geen wachtwoord bij {0}: Evriza versleutelt met die set pas als het is ingevuld (Geavanceerd)."),
                    string.Join(", ", nogGeen.ToArray())));

            if (u.Fouten.Count > 0)
                waar.Add(string.Format(T("LH_INL_FOUTEN", "Niet ingelezen: {0}"), string.Join("; ", u.Fouten.ToArray())));

            // Paragraphs are separated by a blank line; waarschuwing stays null when no warning
            // applies.
            if (waar.Count > 0) waarschuwing = string.Join(System.Environment.NewLine + System.Environment.NewLine, waar.ToArray());

            // The first written set name, or null when Toepassen wrote nothing.
            return u.Geschreven.Count > 0 ? u.Geschreven[0] : null;
        }

        internal static string Datum(string utc)
        {
            // DateTime.MinValue from Setpakket.Tijd is treated as unreadable and shown as "?".
            // Other values are converted to local time in d-M-yyyy HH:mm with the invariant
            // culture, so day and month have no leading zero but hour and minute do.
            DateTime d = Setpakket.Tijd(utc);
            return d == DateTime.MinValue
                ? "?"
                : d.ToLocalTime().ToString("d-M-yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        internal static string ActieTekst(Actie a, string beideNaam)
        {
            // Any value not listed here, Overslaan included, falls to the "skip" text; beideNaam
            // is used only for BeideBehouden.
            switch (a)
            {
                case Actie.Toevoegen:
                    return T("LH_INL_A_TOEVOEGEN", "Toevoegen");
                case Actie.Bijwerken:
                    return T("LH_INL_A_BIJWERKEN", "Bijwerken naar deze versie");
                case Actie.Vervangen:
                    return T("LH_INL_A_VERVANGEN", "Mijn set vervangen");
                case Actie.BeideBehouden:
                    return string.Format(T("LH_INL_A_BEIDE", "Beide behouden (als {0})"), beideNaam);
                default:
                    return T("LH_INL_A_OVERSLAAN", "Overslaan");
            }
        }

        internal static string SituatieTekst(Voorstel v)
        {
            // The default branch covers situations where both versions exist but differ. Nieuwer
            // picks between "you have an older version" and "your own is newer", and both show the
            // local change time via Datum.
            switch (v.Situatie)
            {
                case Situatie.Nieuw:
                    return T("LH_INL_NIEUW", "Nieuw op deze pc");
                case Situatie.Gelijk:
                    return T("LH_INL_GELIJK", "Staat er al, precies zo");
                case Situatie.NaamBezet:
                    return T("LH_INL_NAAMBEZET", "Je hebt al een andere set met deze naam");
                default:
                    return string.Format(v.Nieuwer
                        ? T("LH_INL_OUDER", "Je hebt een oudere versie van deze set (gewijzigd {0})")
                        : T("LH_INL_EIGEN_NIEUWER", "Je eigen versie is nieuwer (gewijzigd {0})"),
                        Datum(v.LokaalGewijzigd));
            }
        }

        private static void AlsDialoog(Form f)
        {
            // Fixed border with no maximize, minimize or taskbar entry, shared by all three
            // windows below.
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
        }

        private static int Hoogte(string tekst, Font f, int breedte)
        {
            // Measures the wrapped height of the text at a fixed width, with height 0 so it may
            // grow. A null text is measured as empty, and NoPrefix keeps '&' literal to match
            // labels with UseMnemonic off. Two pixels are added as a margin.
            return TextRenderer.MeasureText(tekst ?? "", f, new Size(breedte, 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 2;
        }

        // --- venstertjes ------------------------------------------------------

        private sealed class DeelVenster : SuiteForm
        {
            /// <summary>
            /// Company folder path from BriefpapierBron.Bedrijfsmap; may be empty, and the
            /// folder-related controls appear only when it names an existing directory.
            /// </summary>
            private readonly string _bedrijfsmap;
            /// <summary>
            /// Guard that stops the "all sets" box and the list from driving each other while one
            /// of them is being set in code.
            /// </summary>
            private bool _vullen;
            private readonly Kaart _kaart = new Kaart();
            private readonly Label _uitleg = new Label();
            private readonly CheckBox _alle = new CheckBox();
            private readonly CheckedListBox _lijst = new CheckedListBox();
            private readonly Label _mapUitleg = new Label();
            private readonly AccentKnop _opslaan = new AccentKnop();
            private readonly AccentKnop _naarMap = new AccentKnop();
            private readonly AccentKnop _annuleren = new AccentKnop();
            /// <summary>
            /// Stays null until Bewaar finishes a save; Delen returns it.
            /// </summary>
            public string Bevestiging;

            public DeelVenster(string huidigeSet)
            {
                Text = T("LH_DEEL_TITEL", "Sets delen");
                StartPosition = FormStartPosition.CenterParent;
                AlsDialoog(this);

                _kaart.Titel = Text;
                _kaart.SetBounds(22, 66, 516, 100);

                _uitleg.Text = T("LH_DEEL_UITLEG",
                    "Kies de sets die je wilt delen. Het briefpapier, de voor- en achterbladen en het e-mailbericht gaan mee in één bestand. Je wachtwoorden, je licentie en je certificaat niet.");
                _uitleg.Font = FTekst;
                _uitleg.ForeColor = Suitestijl.Inkt;
                _uitleg.UseMnemonic = false;
                // Controls sit at x = 14 inside the card, so 28 leaves equal margins; with a
                // 516-wide card the content is 488 wide.
                int breedte = _kaart.Width - 28;
                int y = _kaart.InhoudTop;
                // Height follows the wrapped text, so longer translations push everything below it
                // down.
                _uitleg.SetBounds(14, y, breedte, Hoogte(_uitleg.Text, FTekst, breedte));
                y = _uitleg.Bottom + 10;

                _alle.Text = T("LH_DEEL_ALLE", "Alle sets");
                _alle.Font = FTekst;
                _alle.AutoSize = true;
                _alle.Location = new Point(14, y);
                // Fixed row step for the checkbox before the list starts.
                y += 26;

                _lijst.SetBounds(14, y, breedte, 170);
                _lijst.CheckOnClick = true;
                _lijst.Font = FTekst;
                _lijst.IntegralHeight = false;
                y = _lijst.Bottom + 10;

                bool via;
                _bedrijfsmap = BriefpapierBron.Bedrijfsmap(out via);
                // Needs both a non-empty path and an existing directory; otherwise the folder
                // explanation and the folder button stay hidden.
                bool mapBestaat = _bedrijfsmap.Length > 0 && Directory.Exists(_bedrijfsmap);

                _mapUitleg.Text = T("LH_DEEL_BEDRIJFSMAP_UITLEG",
                    "In de bedrijfsmap: elke pc die deze map volgt, krijgt de set binnen enkele minuten, en daarna ook elke nieuwe versie die je er neerzet.");
                _mapUitleg.Font = FKlein;
                _mapUitleg.ForeColor = Suitestijl.Grijs;
                _mapUitleg.UseMnemonic = false;
                _mapUitleg.Visible = mapBestaat;
                // Vertical space is reserved only when the explanation is shown, so the card does
                // not keep an empty gap.
                if (mapBestaat)
                {
                    _mapUitleg.SetBounds(14, y, breedte, Hoogte(_mapUitleg.Text, FKlein, breedte));
                    y = _mapUitleg.Bottom + 8;
                }

                // The card height is derived from the last control's bottom, so it fits whatever
                // was laid out above.
                _kaart.Height = y + 6;
                _kaart.Controls.AddRange(new Control[] { _uitleg, _alle, _lijst, _mapUitleg });

                _vullen = true;
                // The current set is pre-checked by a case-insensitive name match.
                foreach (string n in Setnamen(Plek()))
                    _lijst.Items.Add(n, string.Equals(n, huidigeSet, StringComparison.OrdinalIgnoreCase));
                // If nothing matched, the first set is checked so a non-empty list always opens
                // with a selection.
                if (_lijst.CheckedItems.Count == 0 && _lijst.Items.Count > 0) _lijst.SetItemChecked(0, true);
                // "All sets" starts checked only when every item is; an empty list leaves it
                // unchecked.
                _alle.Checked = _lijst.Items.Count > 0 && _lijst.CheckedItems.Count == _lijst.Items.Count;
                _vullen = false;

                _alle.CheckedChanged += delegate
                {
                    // Ignored while the list itself is updating the box, so a deferred ItemCheck
                    // update cannot make this handler check or uncheck every item.
                    if (_vullen) return;
                    _vullen = true;
                    // Sets every item to the box's state; the deferred ItemCheck callbacks this
                    // triggers later compute the same value.
                    for (int i = 0; i < _lijst.Items.Count; i++) _lijst.SetItemChecked(i, _alle.Checked);
                    _vullen = false;
                };
                _lijst.ItemCheck += delegate
                {
                    // De waarde staat in het evenement nog op de oude; een tel later klopt hij.
                    BeginInvoke((Action)delegate
                    {
                        // With the guard set, changing _alle here does not run the handler above.
                        // For example, unchecking one of five items turns "all" off but leaves the
                        // other four checked.
                        if (_vullen) return;
                        _vullen = true;
                        _alle.Checked = _lijst.CheckedItems.Count == _lijst.Items.Count;
                        _vullen = false;
                    });
                };

                // Knopbalk
                int by = _kaart.Bottom + 12;
                _opslaan.Text = T("LH_DEEL_OPSLAAN", "Opslaan als…");
                _opslaan.Primair = true;
                _opslaan.Font = FTekst;
                _opslaan.PasBreedte(110);

                _naarMap.Text = T("LH_DEEL_BEDRIJFSMAP", "In de bedrijfsmap zetten");
                _naarMap.Font = FTekst;
                _naarMap.PasBreedte(110);
                _naarMap.Visible = mapBestaat;

                _annuleren.Text = T("lh_cancel", "Annuleren");
                _annuleren.Font = FTekst;
                _annuleren.PasBreedte(90);

                _opslaan.Location = new Point(22, by);
                // Placed right after the save button; when the folder is missing this button is
                // hidden and its slot stays empty.
                _naarMap.Location = new Point(_opslaan.Right + 8, by);
                // Right-aligned to 538, the card's right edge (22 + 516).
                _annuleren.Location = new Point(538 - _annuleren.Width, by);

                _opslaan.Click += delegate { Bewaar(false); };
                _naarMap.Click += delegate { Bewaar(true); };
                _annuleren.Click += delegate { Close(); };
                // Escape closes the window without saving, leaving Bevestiging null.
                CancelButton = _annuleren;

                Controls.AddRange(new Control[] { _kaart, _opslaan, _naarMap, _annuleren });
                SluitAf(by + _opslaan.Height + 8, 560);
            }

            private List<string> Gekozen()
            {
                // Checked set names in list order.
                return _lijst.CheckedItems.Cast<string>().ToList();
            }

            private void Bewaar(bool naarBedrijfsmap)
            {
                List<string> sets = Gekozen();
                // An empty selection only shows a hint; the window stays open.
                if (sets.Count == 0)
                {
                    MessageBox.Show(this, T("LH_DEEL_GEEN", "Kies minstens één set."), Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Plek plek = Plek();
                List<string> geschreven = new List<string>();
                List<string> ontbreekt = new List<string>();
                List<string> wachtwoord = new List<string>();
                try
                {
                    // Company-folder mode writes one file per set, so each set can later be found
                    // again by its SetId and replaced.
                    if (naarBedrijfsmap)
                    {
                        // Eerst weten of de set er al staat; dan wordt dat bestand overschreven.
                        foreach (string naam in sets)
                        {
                            Pakket pk = Setpakket.Verzamel(plek, new[] { naam }, Environment.UserName);
                            // A set for which Verzamel returned nothing is skipped without a file
                            // or a message.
                            if (pk.Sets.Count == 0) continue;
                            // An existing file with the same SetId is reused whatever its file
                            // name, so a renamed set overwrites its old file instead of adding a
                            // second one.
                            string pad = BestaandBestandVoor(pk.Sets[0].SetId)
                                      ?? Path.Combine(_bedrijfsmap, Bestandsnaam(naam) + ".fabset");
                            Opslaan(pk, pad);
                            geschreven.Add(Path.GetFileName(pad));
                            // Missing files and password names are gathered across all sets for
                            // one combined message after the loop.
                            Verzamel(pk, ontbreekt, wachtwoord);
                        }
                    }
                    else
                    {
                        // File mode writes every chosen set into a single package at a path the
                        // user picks.
                        using (SaveFileDialog dlg = new SaveFileDialog())
                        {
                            dlg.Filter = T("LH_DEEL_FILTER", "Briefpapierset") + " (*.fabset)|*.fabset";
                            dlg.DefaultExt = "fabset";
                            dlg.AddExtension = true;
                            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                            // Suggested name is the set name for one set, otherwise a generic
                            // name; for example, a set called "A/B" is suggested as "A_B.fabset".
                            dlg.FileName = Bestandsnaam(sets.Count == 1 ? sets[0] : T("LH_DEEL_MEERDERE", "Briefpapiersets")) + ".fabset";
                            // Cancelling the save dialog returns with the window open and
                            // Bevestiging still null.
                            if (dlg.ShowDialog(this) != DialogResult.OK) return;

                            Pakket pk = Setpakket.Verzamel(plek, sets, Environment.UserName);
                            Opslaan(pk, dlg.FileName);
                            geschreven.Add(dlg.FileName);
                            Verzamel(pk, ontbreekt, wachtwoord);
                            // Het opgeslagen bestand in de Verkenner tonen.
                            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\""); } catch {}
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, string.Format(T("LH_DEEL_MISLUKT", "Opslaan is niet gelukt: {0}"), ex.Message),
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                List<string> melding = new List<string>();
                // These notes are informational only; the save itself has already succeeded at
                // this point.
                if (ontbreekt.Count > 0)
                    melding.Add(string.Format(T("LH_DEEL_ONTBREEKT", "Niet meegegaan, het bestand ontbreekt: {0}"),
                        string.Join(", ", ontbreekt.ToArray())));
                if (wachtwoord.Count > 0)
                    melding.Add(string.Format(T("LH_DEEL_WW", "Wachtwoorden gaan niet mee; de ontvanger vult ze zelf in bij: {0}"),
                        string.Join(", ", wachtwoord.ToArray())));
                if (melding.Count > 0)
                    MessageBox.Show(this, string.Join(System.Environment.NewLine + System.Environment.NewLine, melding.ToArray()), Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Folder mode lists every written file name; file mode shows only the name of the
                // single chosen file.
                Bevestiging = naarBedrijfsmap
                    ? string.Format(T("LH_DEEL_KLAAR_MAP", "In de bedrijfsmap gezet: {0}"), string.Join(", ", geschreven.ToArray()))
                    : string.Format(T("LH_DEEL_KLAAR", "Opgeslagen: {0}"), Path.GetFileName(geschreven[0]));
                try { BriefpapierBron.Log((naarBedrijfsmap ? "sets in de bedrijfsmap gezet: " : "sets gedeeld: ") + string.Join(", ", sets.ToArray())); }
                catch {}
                // Closing only after success lets the user retry after an error or a cancelled
                // dialog.
                Close();
            }

            private static void Verzamel(Pakket pk, List<string> ontbreekt, List<string> wachtwoord)
            {
                // Each missing file is listed as "set name: file name", and sets with a non-empty
                // Wachtwoord are listed by name.
                foreach (Set s in pk.Sets)
                {
                    foreach (string nr in s.Ontbreekt) ontbreekt.Add(s.Naam + ": " + Path.GetFileName(nr));
                    if (s.Wachtwoord.Length > 0) wachtwoord.Add(s.Naam);
                }
            }

            /// <summary>
            /// Het bestand dat al in de bedrijfsmap staat voor deze set, gezocht op SetId;
            /// null als er geen is.
            /// </summary>
            private string BestaandBestandVoor(string setId)
            {
                try
                {
                    // Only files holding exactly one set can match, so a multi-set package in the
                    // folder is never overwritten. If the folder cannot be listed, the outer catch
                    // gives null and a new file is written.
                    foreach (string bestand in Directory.GetFiles(_bedrijfsmap, "*.fabset"))
                    {
                        // Files matched by TeNegeren are passed over before any attempt to open
                        // them.
                        if (TeNegeren(bestand)) continue;
                        try
                        {
                            Pakket pk = Open(bestand);
                            if (pk.Sets.Count == 1 && pk.Sets[0].SetId.Equals(setId, StringComparison.OrdinalIgnoreCase)) return bestand;
                        }
                        catch {}   // een kapot bestand mag het niet blokkeren
                    }
                }
                catch {}
                return null;
            }

            private static string Bestandsnaam(string s)
            {
                // Each character Windows forbids in file names becomes '_'.
                foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
                // Trimming happens after the replacement, and an empty or blank result falls back
                // to a generic name.
                return string.IsNullOrWhiteSpace(s) ? "Briefpapierset" : s.Trim();
            }
        }

        private sealed class InleesVenster : SuiteForm
        {
            private readonly Kaart _kaart = new Kaart();
            private readonly AccentKnop _inlezen = new AccentKnop();
            private readonly AccentKnop _annuleren = new AccentKnop();

            /// <summary>
            /// Builds one row per proposal: the set name, a short situation text and a dropdown of
            /// the allowed actions.
            /// </summary>
            public InleesVenster(string pad, Pakket pk, List<Voorstel> voorstel, Plek plek)
            {
                Text = T("LH_INL_TITEL", "Sets inlezen");
                StartPosition = FormStartPosition.CenterParent;
                AlsDialoog(this);

                _kaart.Titel = Text;
                _kaart.SetBounds(22, 66, 636, 100);
                int breedte = _kaart.Width - 28;
                int y = _kaart.InhoudTop;

                Label uit = new Label { Font = FTekst, ForeColor = Suitestijl.Grijs, UseMnemonic = false, AutoEllipsis = true };
                // Header line with the file name, the maker ("?" when empty) and the creation time
                // via Datum.
                uit.Text = string.Format(T("LH_INL_UIT", "Uit {0} · gemaakt door {1} op {2}"), Path.GetFileName(pad),
                    pk.Maker.Length > 0 ? pk.Maker : "?", Datum(pk.Gemaakt));
                uit.SetBounds(14, y, breedte, 18);
                y += 28;
                _kaart.Controls.Add(uit);

                Panel lijst = new Panel { AutoScroll = true, BackColor = Color.White };
                int ly = 0;
                foreach (Voorstel v in voorstel)
                {
                    Voorstel vv = v;
                    Label naam = new Label { Text = v.Set.Naam, Font = FKop, ForeColor = Suitestijl.Inkt, UseMnemonic = false, AutoEllipsis = true };
                    naam.SetBounds(0, ly, 220, 18);
                    Label toel = new Label { Text = SituatieTekst(v), Font = FKlein, ForeColor = Suitestijl.Grijs, UseMnemonic = false };
                    // The situation text is measured at 330 wide but capped at 30 pixels high, so
                    // longer text is cut off.
                    toel.SetBounds(0, ly + 19, 330, Math.Min(30, Hoogte(toel.Text, FKlein, 330)));
                    ComboBox keuze = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = FTekst };
                    // The dropdown fills the rest of the row; with a 636-wide card that is 608 −
                    // 360 = 248 pixels.
                    keuze.SetBounds(340, ly + 4, breedte - 360, 24);

                    // The unique name is computed per row and appears only in the "keep both"
                    // entry.
                    string beideNaam = Setpakket.UniekeNaam(plek, v.Set.Naam);
                    foreach (Actie a in v.Mogelijk) keuze.Items.Add(ActieTekst(a, beideNaam));
                    // Shows the proposal's current action; if that is not among Mogelijk, IndexOf
                    // returns −1 and Math.Max shows the first entry.
                    keuze.SelectedIndex = Math.Max(0, v.Mogelijk.IndexOf(v.Actie));
                    // The items were added in Mogelijk order, so the selected index maps straight
                    // back to an action, stored in the Voorstel that Inlezen later passes to
                    // Toepassen.
                    keuze.SelectedIndexChanged += delegate { vv.Actie = vv.Mogelijk[keuze.SelectedIndex]; };

                    lijst.Controls.AddRange(new Control[] { naam, toel, keuze });
                    // The next row starts 12 pixels below this row's explanation, which is its
                    // lowest control.
                    ly = toel.Bottom + 12;
                }
                // The visible list is capped at 336 pixels; taller content scrolls inside the
                // panel.
                int hoogte = Math.Min(ly, 336);
                lijst.SetBounds(14, y, breedte, hoogte);
                _kaart.Controls.Add(lijst);
                y = lijst.Bottom + 8;

                Label uitleg = new Label { Font = FKlein, ForeColor = Suitestijl.Grijs, UseMnemonic = false };
                uitleg.Text = T("LH_INL_UITLEG",
                    "Je eigen sets blijven staan, tenzij je hierboven Bijwerken of Vervangen kiest. Het briefpapier komt in je bibliotheek; wat er al is, wordt niet dubbel opgeslagen.");
                uitleg.SetBounds(14, y, breedte, Hoogte(uitleg.Text, FKlein, breedte));
                _kaart.Controls.Add(uitleg);
                // The card ends 12 pixels below the explanation, so it grows with the list height.
                _kaart.Height = uitleg.Bottom + 12;

                int bby = _kaart.Bottom + 12;
                _inlezen.Text = T("LH_INL_KNOP", "Inlezen");
                _inlezen.Primair = true;
                _inlezen.Font = FTekst;
                _inlezen.PasBreedte(100);
                _annuleren.Text = T("lh_cancel", "Annuleren");
                _annuleren.Font = FTekst;
                _annuleren.PasBreedte(90);
                _inlezen.Location = new Point(22, bby);
                // Right-aligned to 658, the card's right edge (22 + 636).
                _annuleren.Location = new Point(658 - _annuleren.Width, bby);
                // Only this button yields DialogResult.OK, which Inlezen requires before applying
                // anything; Enter triggers it through AcceptButton.
                _inlezen.Click += delegate { DialogResult = DialogResult.OK; Close(); };
                _annuleren.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
                AcceptButton = _inlezen;
                CancelButton = _annuleren;

                Controls.AddRange(new Control[] { _kaart, _inlezen, _annuleren });
                SluitAf(bby + _inlezen.Height + 8, 680);
            }
        }

        private sealed class WachtwoordVenster : SuiteForm
        {
            /// <summary>
            /// Set name used to build the registry key in both reading and saving.
            /// </summary>
            private readonly string _set;
            /// <summary>
            /// De registersleutel met de opties van deze set.
            /// </summary>
            private static string Sleutel(string set)
            {
                // Key path under HKEY_CURRENT_USER, built from FB.IniFile(null), a fixed sub-path
                // and the set name.
                return ObneVio.FB.IniFile(null) + "\\Overlay_DB\\Set_Opt\\" + set;
            }
            private readonly TextBox _open = new TextBox { UseSystemPasswordChar = true };
            private readonly TextBox _beperk = new TextBox { UseSystemPasswordChar = true };
            /// <summary>
            /// Decides whether the open-password field is shown and saved; fixed when the window is
            /// built.
            /// </summary>
            private readonly bool _vraagOpen;
            private readonly bool _vraagBeperk;

            public WachtwoordVenster(string set)
            {
                _set = set;
                string ontbreekt = "";
                try
                {
                    // A missing key or value leaves an empty string, so no field is asked; read
                    // errors are swallowed the same way.
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Sleutel(set)))
                        ontbreekt = (k != null ? k.GetValue("WachtwoordOntbreekt") as string : null) ?? "";
                }
                catch {}
                // Substring tests on the comma list that Bewaar writes; for example
                // "open,beperkingen" asks for both passwords.
                _vraagOpen = ontbreekt.Contains("open");
                _vraagBeperk = ontbreekt.Contains("beperkingen");

                Text = string.Format(T("LH_WW_TITEL", "Wachtwoord voor {0}"), set);
                StartPosition = FormStartPosition.CenterParent;
                AlsDialoog(this);

                Kaart kaart = new Kaart { Titel = Text };
                kaart.SetBounds(22, 66, 456, 100);
                int breedte = kaart.Width - 28;
                int y = kaart.InhoudTop;

                Label l = new Label { Font = FTekst, ForeColor = Suitestijl.Inkt, UseMnemonic = false };
                l.Text = T("LH_WW_UITLEG",
                    "Deze set beveiligt PDF's met een wachtwoord. Wachtwoorden gaan niet mee in een setbestand: vul ze hier in, of later bij Geavanceerd. Tot dan versleutelt Evriza met deze set niet en meldt dat.");
                l.SetBounds(14, y, breedte, Hoogte(l.Text, FTekst, breedte));
                y = l.Bottom + 10;
                kaart.Controls.Add(l);

                // Each requested field adds 48 pixels; with neither requested, only the
                // explanation and the buttons are shown.
                if (_vraagOpen) y = Veld(kaart, T("LH_WW_OPEN", "Wachtwoord om te openen"), _open, y, breedte);
                if (_vraagBeperk) y = Veld(kaart, T("LH_WW_BEPERK", "Wachtwoord voor de beperkingen"), _beperk, y, breedte);
                kaart.Height = y + 8;

                AccentKnop opslaan = new AccentKnop { Text = T("KNOP_OPSLAAN", "Opslaan"), Primair = true, Font = FTekst };
                AccentKnop later = new AccentKnop { Text = T("LH_WW_LATER", "Later"), Font = FTekst };
                opslaan.PasBreedte(90);
                later.PasBreedte(80);
                int by = kaart.Bottom + 12;
                opslaan.Location = new Point(22, by);
                // Right-aligned to 478, the card's right edge (22 + 456).
                later.Location = new Point(478 - later.Width, by);

                // Save writes and then closes; Later closes without touching the registry.
                opslaan.Click += delegate { Bewaar(); Close(); };
                later.Click += delegate { Close(); };
                AcceptButton = opslaan;
                CancelButton = later;

                Controls.AddRange(new Control[] { kaart, opslaan, later });
                SluitAf(by + opslaan.Height + 8, 500);
            }

            /// <summary>
            /// Places a label and its box in a 48-pixel block: label 16 high, box 18 below at most
            /// 280 wide, and returns the next y.
            /// </summary>
            private int Veld(Kaart kaart, string label, TextBox tb, int y, int w)
            {
                Label l = new Label { Text = label, Font = FTekst, ForeColor = Suitestijl.Inkt, UseMnemonic = false };
                l.SetBounds(14, y, w, 16);
                tb.Font = FTekst;
                tb.SetBounds(14, y + 18, Math.Min(w, 280), 22);
                kaart.Controls.Add(l);
                kaart.Controls.Add(tb);
                return y + 48;
            }

            /// <summary>
            /// Writes only fields that were requested and filled in; empty inputs leave existing
            /// stored values as they are. It then recomputes what is still missing.
            /// </summary>
            private void Bewaar()
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Sleutel(_set)))
                    {
                        // If the key cannot be created, nothing is written and the window closes
                        // anyway.
                        if (k == null) return;
                        if (_vraagOpen && _open.Text.Length > 0)
                        {
                            k.SetValue("UsePassword", "0");
                            // The password is stored through FB.pswd_ToCrypt, and the
                            // missing-check below reads it back through FB.pswd_FromCrypt.
                            k.SetValue("PDFPassword", FB.pswd_ToCrypt(_open.Text));
                        }
                        if (_vraagBeperk && _beperk.Text.Length > 0)
                            k.SetValue("RestrictPassword", FB.pswd_ToCrypt(_beperk.Text));

                        // Opnieuw bepalen welke wachtwoorden nog ontbreken.
                        List<string> nog = new List<string>();
                        // The check reads the stored values rather than the text boxes, so a
                        // password already stored earlier also counts as present.
                        if (_vraagOpen && FB.pswd_FromCrypt((k.GetValue("PDFPassword") as string) ?? "").Length == 0)
                            nog.Add("open");
                        if (_vraagBeperk && FB.pswd_FromCrypt((k.GetValue("RestrictPassword") as string) ?? "").Length == 0)
                            nog.Add("beperkingen");
                        // When nothing is missing the marker value is removed, and false means an
                        // absent value raises no error. Otherwise the same comma list read by the
                        // constructor is written back.
                        if (nog.Count == 0) k.DeleteValue("WachtwoordOntbreekt", false);
                        else k.SetValue("WachtwoordOntbreekt", string.Join(",", nog.ToArray()));
                    }
                }
                catch {}
            }
        }
    }
}
