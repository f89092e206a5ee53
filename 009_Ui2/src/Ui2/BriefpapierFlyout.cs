/*
 * A flyout panel for letterhead: the user chooses a set, whether it sits in front of or behind the
 * page content, and whether it is applied on save or shown as a preview. Laad fills the controls
 * from LetterheadStore and the Letterhead settings section. Every control change runs Bewaar,
 * which writes all values back and raises Gewijzigd, while the _bezig flag keeps Bewaar from
 * running during Laad. The apply-now, remove and manage buttons only raise events. The owner does
 * the actual work and reports back through ZetToegepast whether applied letterhead can be removed.
 */
using System;
using System.Windows.Forms;
using RensaRio;

namespace PDFixer.Ui2
{
    // Het flyout-paneel voor briefpapier: kiezen welke set er wordt toegepast,
    // en of dat bij opslaan gebeurt. Wat er per set staat — regel, teken of afbeelding — blijft de klassieke editor.
    internal class BriefpapierFlyout : Flyout
    {
        private readonly ComboBox _sets = new ComboBox();
        private readonly ComboBox _positie = new ComboBox();
        private readonly CheckBox _bijOpslaan = new CheckBox();
        private readonly CheckBox _voorbeeld = new CheckBox();
        private readonly Label _uitleg = new Label();
        private readonly FlatKnop _beheer = new FlatKnop();
        private readonly FlatKnop _nuToepassen = new FlatKnop();
        private readonly FlatKnop _eraf = new FlatKnop();
        /// <summary>
        /// This flag is true during Laad, so the change events that filling the controls raises do
        /// not write settings back.
        /// </summary>
        private bool _bezig;

        public BriefpapierFlyout()
            : base(Tekst("lh_title", "Briefpapier"), "▥")
        {
            // y is the running top coordinate for each control and w the content width taken from
            // the base flyout.
            int y = 4;
            int w = InhoudBreedte;

            _bijOpslaan.Text = Tekst("lh_apply", "Toepassen bij opslaan");
            _bijOpslaan.Font = Theme.Normaal;
            _bijOpslaan.SetBounds(0, y, w, 20);
            _bijOpslaan.CheckedChanged += delegate { Bewaar(); };
            Inhoud.Controls.Add(_bijOpslaan);
            y += 22;

            _voorbeeld.Text = Tekst("lh_preview_toggle", "Voorbeeld tonen");
            _voorbeeld.Font = Theme.Normaal;
            // The preview box is indented 12 px under the apply-on-save box.
            _voorbeeld.SetBounds(12, y, w - 12, 20);
            _voorbeeld.CheckedChanged += delegate { Bewaar(); };
            Inhoud.Controls.Add(_voorbeeld);
            y += 26;

            var kopSet = new Label
            {
                Text = Tekst("lh_set", "Set"),
                Font = Theme.Vet,
                ForeColor = Theme.Tekst,
                Bounds = new System.Drawing.Rectangle(0, y, w, 16)
            };
            Inhoud.Controls.Add(kopSet);
            y += 18;

            _sets.DropDownStyle = ComboBoxStyle.DropDownList;
            _sets.Font = Theme.Normaal;
            _sets.SetBounds(0, y, w, 22);
            _sets.SelectedIndexChanged += delegate { Bewaar(); };
            Inhoud.Controls.Add(_sets);
            y += 26;

            // Voor of achter de inhoud.
            _positie.DropDownStyle = ComboBoxStyle.DropDownList;
            _positie.Font = Theme.Normaal;
            // Index 0 means behind the content and index 1 in front. Laad and Bewaar map the
            // InFront setting to these indexes, so this order must not change.
            _positie.Items.AddRange(new object[] {
                Tekst("lh_behind", "Achter de inhoud"),
                Tekst("lh_front", "Voor de inhoud") });
            _positie.SetBounds(0, y, w, 22);
            _positie.SelectedIndexChanged += delegate { Bewaar(); };
            Inhoud.Controls.Add(_positie);
            y += 28;

            _nuToepassen.Text = Tekst("lh_applynow", "Nu toepassen");
            _nuToepassen.SetBounds(0, y, w, 24);
            // This only raises NuToepassenGevraagd; nothing is applied by the panel itself.
            _nuToepassen.Click += delegate { if (NuToepassenGevraagd != null) NuToepassenGevraagd(this, EventArgs.Empty); };
            Inhoud.Controls.Add(_nuToepassen);
            y += 26;

            _eraf.Text = Tekst("lh_remove_applied", "Briefpapier eruit halen");
            _eraf.SetBounds(0, y, w, 24);
            // The button stays disabled until the owner calls ZetToegepast(true); Laad never
            // changes it.
            _eraf.Enabled = false;
            _eraf.Click += delegate { if (ErafGevraagd != null) ErafGevraagd(this, EventArgs.Empty); };
            Uitleg(_eraf, Tekst("lh_remove_applied_tip", "Haalt het met \"Nu toepassen\" ingebakken briefpapier weer uit het document"));
            Inhoud.Controls.Add(_eraf);
            y += 28;

            _beheer.Text = Tekst("lh_manage", "Sets beheren…");
            _beheer.SetBounds(0, y, w, 24);
            _beheer.Click += delegate { BeheerGeklikt(); };
            Inhoud.Controls.Add(_beheer);
            y += 28;

            _uitleg.Font = Theme.Klein;
            _uitleg.ForeColor = Theme.TekstZacht;
            _uitleg.SetBounds(0, y, w, 30);
            Inhoud.Controls.Add(_uitleg);

            Laad();
        }

        public void Herlaad() { Laad(); }

        public event EventHandler BeheerGevraagd;
        public event EventHandler NuToepassenGevraagd;
        public event EventHandler ErafGevraagd;

        // Of er ingebakken briefpapier is dat er weer uit kan.
        public void ZetToegepast(bool toegepast)
        {
            _eraf.Enabled = toegepast;
        }

        private void BeheerGeklikt()
        {
            if (BeheerGevraagd != null) BeheerGevraagd(this, EventArgs.Empty);
        }

        private static string Tekst(string sleutel, string terugval)
        {
            try
            {
                // Looks the text up with Lang.Get and returns the fallback when the result is
                // empty or the lookup throws.
                string v = Lang.Get(sleutel);
                if (!string.IsNullOrEmpty(v)) return v;
            }
            catch { }
            return terugval;
        }

        private void Laad()
        {
            _bezig = true;
            try
            {
                _sets.Items.Clear();
                // Alleen kiesbare sets.
                System.Collections.Generic.List<string> namen = LetterheadStore.GetKiesbareSetNames();
                // A null list is treated the same as having no sets.
                if (namen != null)
                    foreach (string naam in namen) _sets.Items.Add(naam);

                string laatste = LetterheadStore.GetLastSet();
                // The last used set is reselected only if it is still selectable. Otherwise the
                // first set is chosen, or nothing when the list is empty.
                if (!string.IsNullOrEmpty(laatste) && _sets.Items.Contains(laatste)) _sets.SelectedItem = laatste;
                else if (_sets.Items.Count > 0) _sets.SelectedIndex = 0;

                _bijOpslaan.Checked = Settings.Get("Letterhead", "ApplyOnSave", "0") == "1";
                _voorbeeld.Checked = Settings.Get("Letterhead", "ShowPreview", "0") == "1";
                // An InFront value of "1" selects index 1 (in front); any other value selects
                // index 0 (behind).
                _positie.SelectedIndex = Settings.Get("Letterhead", "InFront", "0") == "1" ? 1 : 0;

                // With no sets, the set list, position, both checkboxes and apply-now are
                // disabled, and the hint asks the user to create a set. The manage and remove
                // buttons keep their state.
                bool er = _sets.Items.Count > 0;
                _sets.Enabled = er;
                _positie.Enabled = er;
                _bijOpslaan.Enabled = er;
                _voorbeeld.Enabled = er;
                _nuToepassen.Enabled = er;
                _uitleg.Text = er
                    ? Tekst("lh_hint_ok", "Wordt toegepast bij opslaan.")
                    : Tekst("lh_none", "Nog geen sets — maak er een via Sets beheren.");
                // The hint turns green only when sets exist and apply-on-save is on.
                _uitleg.ForeColor = er && _bijOpslaan.Checked ? Theme.Groen : Theme.TekstZacht;
            }
            catch (Exception ex) { Ui2Log.Fout("briefpapier laden", ex); }
            finally { _bezig = false; }
        }

        private void Bewaar()
        {
            // Bewaar does nothing while Laad is filling the controls, so loading never writes
            // settings back.
            if (_bezig) return;
            try
            {
                // All settings are written each time, not just the one that changed.
                if (_sets.SelectedItem != null) LetterheadStore.SetLastSet(_sets.SelectedItem.ToString());
                Settings.Set("Letterhead", "ApplyOnSave", _bijOpslaan.Checked ? "1" : "0");
                Settings.Set("Letterhead", "ShowPreview", _voorbeeld.Checked ? "1" : "0");
                Settings.Set("Letterhead", "InFront", _positie.SelectedIndex == 1 ? "1" : "0");
                _uitleg.ForeColor = _bijOpslaan.Checked ? Theme.Groen : Theme.TekstZacht;
                // Gewijzigd is raised before MeldOpgeslagen. An exception from a handler is
                // logged, and MeldOpgeslagen is then skipped.
                if (Gewijzigd != null) Gewijzigd(this, EventArgs.Empty);
                MeldOpgeslagen();
            }
            catch (Exception ex) { Ui2Log.Fout("briefpapier bewaren", ex); }
        }

        // Haalt de sets opnieuw op, voor als "Sets beheren" open stond.
        public void Ververs() { Laad(); }

        // De set die gekozen staat.
        public string GekozenSet
        {
            // Returns an empty string, not null, when no set is selected.
            get { return _sets.SelectedItem == null ? "" : _sets.SelectedItem.ToString(); }
        }

        public bool ToepassenBijOpslaan { get { return _bijOpslaan.Checked; } }

        public event EventHandler Gewijzigd;
    }
}
