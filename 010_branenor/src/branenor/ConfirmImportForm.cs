using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace RalviTra
{
    /// <summary>Adressen importeren uit een CSV (bv. een export uit een boekhoudpakket).
    /// Kolommen worden zelf herkend en de gebruiker bevestigt ze in een voorbeeld; de
    /// rest gaat naar de server, die dubbele en ongeldige regels overslaat. Er wordt
    /// niets gestuurd: de adressen worden alleen toegevoegd.</summary>
    internal class ImportForm : Form
    {
        public ImportForm()
        {
            Text = Tekst("SR_IMP_KOP", "Adressen importeren uit CSV");
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 560);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font kop = new Font("Segoe UI Semibold", 10.5f);
            int y = 12;

            Label stap1 = new Label { Font = kop };
            stap1.SetBounds(16, y, 728, 24); stap1.Text = "1 · " + Tekst("SR_IMP_STAP1", "Kies het bestand");
            Controls.Add(stap1);
            y += 28;

            tbBestand.SetBounds(16, y, 614, 26); tbBestand.ReadOnly = true;
            Controls.Add(tbBestand);
            Button kies = new Button();
            kies.SetBounds(640, y - 1, 104, 28); kies.Text = Tekst("SR_IMP_KIES", "Kiezen...");
            kies.Click += delegate { Kies(); };
            Controls.Add(kies);
            y += 32;

            Label uitleg = new Label { ForeColor = Color.DimGray };
            uitleg.SetBounds(16, y, 728, 22);
            uitleg.Text = Tekst("SR_IMP_STAP1_UITLEG", "Een export uit uw boekhouding of adresboek (CSV; in Excel: Opslaan als CSV). Scheidingsteken en tekenset worden herkend.");
            Controls.Add(uitleg);
            y += 34;

            stap2.Font = kop;
            stap2.SetBounds(16, y, 728, 24);
            stap2.Text = "2 · " + Tekst("SR_IMP_STAP2", "Welke kolom is wat");
            Controls.Add(stap2);
            y += 28;

            chkKop.SetBounds(16, y + 2, 300, 24);
            chkKop.Text = Tekst("SR_IMP_KOPREGEL", "Eerste regel is een kopregel");
            chkKop.Checked = true;
            chkKop.CheckedChanged += delegate { VulKolommen(); ToonVoorbeeld(); };
            Controls.Add(chkKop);

            // The delegate captures y itself, not a copy, so each call places its row at the
            // current y. Email and name share one row, and company goes on the next.
            Action<string, ComboBox, int> kolom = delegate(string tekst, ComboBox cb, int x)
            {
                Label l = new Label();
                l.SetBounds(x, y + 4, 90, 22); l.Text = tekst;
                Controls.Add(l);
                cb.SetBounds(x + 92, y, 128, 26);
                cb.DropDownStyle = ComboBoxStyle.DropDownList;
                cb.SelectedIndexChanged += delegate { ToonVoorbeeld(); };
                Controls.Add(cb);
            };
            kolom(Tekst("SR_ADRES_EMAIL", "E-mailadres"), cbEmail, 316);
            kolom(Tekst("SR_ADRES_NAAM", "Naam"), cbNaam, 540);
            y += 34;
            kolom(Tekst("SR_ADRES_BEDRIJF", "Bedrijf"), cbBedrijf, 316);
            y += 34;

            voorbeeld.SetBounds(16, y, 728, 150);
            voorbeeld.View = View.Details; voorbeeld.FullRowSelect = true;
            voorbeeld.Columns.Add(Tekst("SR_ADRES_EMAIL", "E-mailadres"), 260);
            voorbeeld.Columns.Add(Tekst("SR_ADRES_NAAM", "Naam"), 220);
            voorbeeld.Columns.Add(Tekst("SR_ADRES_BEDRIJF", "Bedrijf"), 220);
            Controls.Add(voorbeeld);
            y += 158;

            stap3.Font = kop;
            stap3.SetBounds(16, y, 728, 24);
            stap3.Text = "3 · " + Tekst("SR_IMP_STAP3", "Voor wie zijn deze adressen");
            Controls.Add(stap3);
            y += 28;
            Label lbl = new Label();
            lbl.SetBounds(16, y + 4, 120, 22); lbl.Text = Tekst("SR_IMP_LAAG", "Zichtbaar voor");
            Controls.Add(lbl);
            cbLaag.SetBounds(140, y, 300, 26); cbLaag.DropDownStyle = ComboBoxStyle.DropDownList;
            cbLaag.SelectedIndexChanged += delegate { ToonVoorbeeld(); };
            Controls.Add(cbLaag);
            // lagen and cbLaag.Items are filled in step, one entry each, because Importeer looks
            // up lagen by the combo's selected index. Each entry is {layer, id as text, department
            // name}.
            foreach (ObneVio.Wachtwoordportaal.Afdeling afd in ObneVio.Wachtwoordportaal.Afdelingen())
                if (afd.Beheer)
                {
                    lagen.Add(new string[] { "afdeling", afd.Id.ToString(), afd.Naam });
                    cbLaag.Items.Add(afd.Naam);
                }
            if (ObneVio.Wachtwoordportaal.MagLicentie())
            {
                lagen.Add(new string[] { "organisatie", "0", "" });
                cbLaag.Items.Add(Tekst("SR_ADRES_ORGANISATIE", "Hele organisatie"));
            }
            // "Alleen ik" is always added, so index 0 always exists. The default is the first
            // managed department, else the whole organisation, else only me.
            lagen.Add(new string[] { "persoon", "0", "" });
            cbLaag.Items.Add(Tekst("SR_ADRES_ALLEEN_IK", "Alleen ik"));
            cbLaag.SelectedIndex = 0;
            y += 34;

            Label tip = new Label { ForeColor = Color.DimGray };
            tip.SetBounds(16, y, 728, 36);
            tip.Text = Tekst("SR_IMP_STAP3_UITLEG",
                "Bestaande adressen blijven zoals ze zijn, dus dezelfde export mag nog eens. Er wordt niet uitgenodigd: dat gebeurt via de link bij het adres, of bij het eerste gebruik.");
            Controls.Add(tip);
            y += 40;

            uitkomst.SetBounds(16, y, 728, 22); uitkomst.ForeColor = Color.DimGray;
            Controls.Add(uitkomst);
            balk.SetBounds(16, y + 24, 400, 10); balk.Style = ProgressBarStyle.Marquee; balk.Visible = false;
            Controls.Add(balk);

            knopImport.SetBounds(464, 524, 176, 28);
            knopImport.Text = Tekst("SR_IMP_KNOP", "Importeren");
            knopImport.Enabled = false;
            knopImport.Font = new Font("Segoe UI Semibold", 9.75f);
            knopImport.Click += delegate { Importeer(); };
            Controls.Add(knopImport);
            AcceptButton = knopImport;
            Button sluit = new Button();
            sluit.SetBounds(648, 524, 96, 28); sluit.Text = Tekst("SR_PORTAAL_VWO_SLUITEN", "Sluiten");
            sluit.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(sluit);
            CancelButton = sluit;

            // De hele onderkant (kolommen, voorbeeld, laag) begint uitgeschakeld: eerst bestand kiezen.
            ZetStappen(false);
        }

        /// <summary>Pak alles achter de bestandskeuze uit tot er een bestand is.</summary>
        private void ZetStappen(bool bestandGekozen)
        {
            // Only the form's direct children are walked, and every control here is added straight
            // to the form. The file box and its choose button stay usable.
            foreach (Control c in Controls)
            {
                if (c == stap2 || c == stap3) c.ForeColor = bestandGekozen ? Color.Black : Color.Gray;
                if (c == cbEmail || c == cbNaam || c == cbBedrijf || c == cbLaag || c == chkKop || c == voorbeeld)
                    c.Enabled = bestandGekozen;
            }
        }

        // ------------------------------------------------------------ STAP 1: CSV --

        private void Kies()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "CSV (*.csv;*.txt)|*.csv;*.txt|" + Tekst("SR_IMP_ALLE", "Alle bestanden") + " (*.*)|*.*";
            using (OpenFileDialog d = dlg)
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // rijen is replaced only when reading succeeds. On an error the previous file,
                // columns and preview stay as they were.
                try { rijen = LeesCsv(d.FileName); }
                catch (Exception x) { MessageBox.Show(x.Message, Tekst("TITSENDREADY", "Evriza SendReady")); return; }
                tbBestand.Text = d.FileName;
                ZetStappen(true);
                VulKolommen();
                ToonVoorbeeld();
            }
        }

        /// <summary>CSV met puntkomma, komma of tab als scheiding, met of zonder aanhalingstekens,
        /// en UTF-8 of ANSI. De scheiding wordt geraden uit de eerste regel: bij de
        /// Nederlandse Excel de puntkomma, bij Amerikaanse export de komma.</summary>
        private static List<string[]> LeesCsv(string pad)
        {
            byte[] ruw = File.ReadAllBytes(pad);
            string tekst;
            // The strict decoder throws on invalid UTF-8 bytes, and that is what sends the text to
            // code page 1252 instead.
            try { tekst = new UTF8Encoding(false, true).GetString(ruw); }
            catch (Exception) { tekst = Encoding.GetEncoding(1252).GetString(ruw); }   // niet UTF-8: ANSI
            // GetString keeps a byte order mark as U+FEFF. Left in, it would stick to the first
            // header name.
            if (tekst.Length > 0 && tekst[0] == '\uFEFF') tekst = tekst.Substring(1);

            // Only the first line counts. Ties go to the semicolon, and comma beats tab on a tie:
            // "a;b,c" splits into 2 parts on either, so ';' is used. Tab wins only with strictly
            // more parts than both.
            string koprest = tekst.Split('\n')[0];
            char scheiding = ';';
            int ps = koprest.Split(';').Length, pk = koprest.Split(',').Length,
                pt = koprest.Split('\t').Length;
            if (pk > ps && pk >= pt) scheiding = ',';
            else if (pt > ps && pt > pk) scheiding = '\t';

            List<string[]> rijen = new List<string[]>();
            StringBuilder veld = new StringBuilder();
            List<string> regel = new List<string>();
            bool geciteerd = false;
            // A quote outside quoting opens a quoted stretch wherever it stands. Inside one, a
            // doubled quote is a literal quote, and separators and line breaks stay as text. The
            // quote marks themselves are dropped.
            for (int i = 0; i < tekst.Length; i++)
            {
                char ch = tekst[i];
                if (geciteerd)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < tekst.Length && tekst[i + 1] == '"') { veld.Append('"'); i++; }
                        else geciteerd = false;
                    }
                    else veld.Append(ch);
                }
                else if (ch == '"') geciteerd = true;
                else if (ch == scheiding) { regel.Add(veld.ToString()); veld.Length = 0; }
                else if (ch == '\n' || ch == '\r')
                {
                    if (ch == '\r' && i + 1 < tekst.Length && tekst[i + 1] == '\n') i++;
                    regel.Add(veld.ToString()); veld.Length = 0;
                    // A row whose only field is blank is skipped. A row of bare separators such as
                    // ";;" has several fields and is kept.
                    if (regel.Count > 1 || regel[0].Trim().Length > 0) rijen.Add(regel.ToArray());
                    regel.Clear();
                }
                else veld.Append(ch);
            }
            // This adds the last row when the text lacks a final line break. After a final break
            // both are empty and nothing is added. An unclosed quote runs to the end of the text.
            if (veld.Length > 0 || regel.Count > 0)
            {
                regel.Add(veld.ToString());
                if (regel.Count > 1 || regel[0].Trim().Length > 0) rijen.Add(regel.ToArray());
            }
            return rijen;
        }

        private int Kolommen()
        {
            int n = 0;
            foreach (string[] r in rijen) if (r.Length > n) n = r.Length;
            return n;
        }

        /// <summary>Vult de kolomkeuzes, met '(geen)' vooraan, en raadt ze vooraf op
        /// kopnaam en op de inhoud van de eerste gegevensregel. De gebruiker kan de
        /// keuze daarna nog wijzigen.</summary>
        private void VulKolommen()
        {
            int n = Kolommen();
            string[] kop = chkKop.Checked && rijen.Count > 0 ? rijen[0] : new string[0];
            foreach (ComboBox cb in new ComboBox[] { cbEmail, cbNaam, cbBedrijf })
            {
                cb.Items.Clear();
                // "(geen)" takes index 0, so column i sits at combo index i + 1. Gegevensrijen
                // subtracts the 1 again.
                cb.Items.Add(Tekst("SR_IMP_GEEN", "(geen)"));
                for (int i = 0; i < n; i++)
                    cb.Items.Add((i + 1) + ". " + (i < kop.Length && kop[i].Trim().Length > 0
                        ? kop[i].Trim()
                        : Tekst("SR_IMP_KOLOM", "kolom") + " " + (i + 1)));
                // Every call resets the choices, so toggling the header box throws away manual
                // column choices before guessing again.
                cb.SelectedIndex = 0;
            }
            string[] eerste = rijen.Count > (chkKop.Checked ? 1 : 0) ? rijen[chkKop.Checked ? 1 : 0] : new string[0];
            for (int i = 0; i < n; i++)
            {
                string naam = i < kop.Length ? kop[i].ToLowerInvariant() : "";
                string inhoud = i < eerste.Length ? eerste[i] : "";
                // Op de kopnaam, en voor het e-mailadres ook op de inhoud van de eerste regel: benamingen
                // verschillen sterk per pakket (e-mailadres, work email, contact, ...).
                if (cbEmail.SelectedIndex == 0 && (naam.Contains("mail") || inhoud.Contains("@"))) cbEmail.SelectedIndex = i + 1;
                else if (cbNaam.SelectedIndex == 0 && (naam.Contains("naam") || naam.Contains("name") || naam.Contains("contact"))) cbNaam.SelectedIndex = i + 1;
                else if (cbBedrijf.SelectedIndex == 0 && (naam.Contains("bedrijf") || naam.Contains("company") || naam.Contains("organisatie") || naam.Contains("firma") || naam.Contains("relatie"))) cbBedrijf.SelectedIndex = i + 1;
            }
        }

        private IEnumerable<string[]> Gegevensrijen()
        {
            int start = chkKop.Checked ? 1 : 0;
            for (int i = start; i < rijen.Count; i++)
            {
                string[] r = rijen[i];
                Func<ComboBox, string> v = delegate (ComboBox cb)
                {
                    // A choice beyond the end of a short row gives an empty value, which Geldig
                    // rejects for the email.
                    return cb.SelectedIndex > 0 && cb.SelectedIndex - 1 < r.Length ? r[cb.SelectedIndex - 1].Trim() : "";
                };
                // Email is lowercased so duplicates are found regardless of case.
                yield return new string[] { v(cbEmail).ToLowerInvariant(), v(cbNaam), v(cbBedrijf) };
            }
        }

        private static bool Geldig(string email)
        {
            try
            {
                System.Net.Mail.MailAddress a = new System.Net.Mail.MailAddress(email);
                // Comparing Address with the input rejects text with a display name in angle
                // brackets, whose Address differs. Empty or unparseable text throws and counts as
                // invalid.
                return a.Address == email && email.IndexOf('@') > 0;
            }
            catch (Exception) { return false; }
        }

        private void ToonVoorbeeld()
        {
            voorbeeld.BeginUpdate();
            voorbeeld.Items.Clear();
            int geldig = 0, overgeslagen = 0, getoond = 0;
            HashSet<string> gezien = new HashSet<string>();
            foreach (string[] r in Gegevensrijen())
            {
                // A repeat of an address already seen counts as skipped, the same rule Importeer
                // applies, so the preview count matches what is sent.
                bool ok = Geldig(r[0]) && gezien.Add(r[0]);
                if (ok) geldig++; else overgeslagen++;
                // Only the first 8 rows are listed, valid or not, while the counts cover all rows.
                if (getoond++ < 8)
                    voorbeeld.Items.Add(new ListViewItem(new string[] { r[0], r[1], r[2] })
                    { ForeColor = ok ? Color.Black : Color.Firebrick });
            }
            voorbeeld.EndUpdate();
            uitkomst.Text = rijen.Count == 0 ? "" : string.Format(Tekst("SR_IMP_TELLING",
                "{0} geldige adressen, {1} overgeslagen (geen geldig e-mailadres of dubbel)."), geldig, overgeslagen);
            knopImport.Enabled = geldig > 0 && cbEmail.SelectedIndex > 0 && cbLaag.SelectedIndex >= 0;
            knopImport.Text = geldig > 0 && cbLaag.SelectedIndex >= 0
                ? string.Format(Tekst("SR_IMP_KNOP_N", "{0} adressen importeren"), geldig)
                : Tekst("SR_IMP_KNOP", "Importeren");
        }

        // ------------------------------------------------------------ STAP 2: IMPORTEREN --

        /// <summary>De geldige, unieke gegevensrijen naar de server, per 500 rijen, met de
        /// gekozen zichtbaarheid. Daarna komt de telling van toegevoegd, al bestaand en
        /// mislukt op het scherm.</summary>
        private void Importeer()
        {
            string[] laag = lagen[cbLaag.SelectedIndex];
            string laagNam = laag[0];
            // For organisatie and persoon the stored id is "0", so this yields 0.
            int laagId = int.Parse(laag[1]);
            // Dubbelen (op e-mail) eruit: de teller op het scherm moet kloppen met wat er toegevoegd wordt.
            List<string> rijen = new List<string>();
            HashSet<string> gezien = new HashSet<string>();
            foreach (string[] r in Gegevensrijen())
                if (Geldig(r[0]) && gezien.Add(r[0]))
                    rijen.Add(r[0] + "|" + r[1].Replace("|", " ").Replace("\n", " ") + "|" + r[2].Replace("|", " ").Replace("\n", " "));
            knopImport.Enabled = false;
            balk.Visible = true;
            Cursor = Cursors.WaitCursor;
            uitkomst.Text = string.Format(Tekst("SR_IMP_BEZIG", "Bezig: {0} adressen naar de server..."), rijen.Count);
            // The loop below runs on the UI thread. DoEvents lets the label and progress bar paint
            // before it blocks.
            Application.DoEvents();

            int toegevoegd = 0, bestonden = 0, mislukt = 0, foutblok = 0;
            string reden = "";
            int n = 0, nb = 0, ov = 0;
            string fout = null;
            // Batches of 500: 1234 lines go out as 500, 500 and 234. A failed batch counts all its
            // lines as failed and the loop continues. Only the last failure reason is shown.
            for (int i = 0; i < rijen.Count; i += 500)
            {
                List<string> deel = rijen.GetRange(i, Math.Min(500, rijen.Count - i));
                if (ObneVio.Wachtwoordportaal.Importeren(deel, laagNam, laagId, out n, out nb, out ov, out fout))
                {
                    toegevoegd += n; bestonden += nb; mislukt += ov;
                }
                else { foutblok += deel.Count; reden = fout; }
            }
            // The import button stays disabled until a change on the form runs ToonVoorbeeld
            // again.
            balk.Visible = false;
            Cursor = Cursors.Default;
            uitkomst.Text = string.Format(Tekst("SR_IMP_KLAAR", "Klaar: {0} nieuw, {1} bestonden al, {2} mislukt."),
                toegevoegd, bestonden, mislukt + foutblok) + (reden.Length > 0 ? "  " + reden : "");
            string mt;
            ObneVio.Wachtwoordportaal.Ophalen(out mt);
        }

        private TextBox tbBestand = new TextBox();
        private ComboBox cbEmail = new ComboBox(), cbNaam = new ComboBox(), cbBedrijf = new ComboBox(), cbLaag = new ComboBox();
        private CheckBox chkKop = new CheckBox();
        private ListView voorbeeld = new ListView();
        private Label uitkomst = new Label();
        private ProgressBar balk = new ProgressBar();
        private Button knopImport = new Button();
        private Label stap2 = new Label(), stap3 = new Label();
        private List<string[]> rijen = new List<string[]>();
        private readonly List<string[]> lagen = new List<string[]>();

        private static string Tekst(string sleutel, string terugval) { return VwoForm.TekstVoor(sleutel, terugval); }
    }

    /// <summary>Vraagt de gebruiker om een code of wachtwoord, met een uitleg erboven.</summary>
    internal class WachtwoordVraagForm : Form
    {
        public string Wachtwoord = "";

        public WachtwoordVraagForm(string kop, string uitlegTekst)
        {
            Text = kop;
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 190);
            AutoScaleMode = AutoScaleMode.Dpi;

            Label uitleg = new Label();
            uitleg.SetBounds(16, 12, 528, 60);
            uitleg.Text = uitlegTekst;
            Controls.Add(uitleg);
            TextBox vak = new TextBox();
            vak.SetBounds(16, 80, 528, 34);
            vak.Font = new Font("Consolas", 13f);
            Controls.Add(vak);
            Button knopOk = new Button { Text = Tekst("SR_PORTAAL_ORG_KNOP", "Verder"), DialogResult = DialogResult.OK };
            knopOk.SetBounds(360, 136, 88, 32);
            Button knopNee = new Button { Text = Tekst("KNOP_ANNULEREN", "Annuleren"), DialogResult = DialogResult.Cancel };
            knopNee.SetBounds(456, 136, 88, 32);
            Controls.Add(knopOk);
            Controls.Add(knopNee);
            AcceptButton = knopOk;
            CancelButton = knopNee;
            // This runs before the dialog closes, also when Enter triggers the accept button.
            // After cancel, Wachtwoord stays empty.
            knopOk.Click += delegate { Wachtwoord = vak.Text.Trim(); };
        }

        private static string Tekst(string sleutel, string terugval) { return VwoForm.TekstVoor(sleutel, terugval); }
    }
}
