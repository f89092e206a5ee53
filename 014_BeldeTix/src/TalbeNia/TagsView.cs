/*
 * Manages signature tags. Each tag is a short code placed in a document, paired with an image file
 * and a size percentage. The dialog reads from and writes straight to TextRuleStore, and after
 * each write it calls _melder.Toon(null) to show the saved notice. Any change to a tag or to the
 * selection runs RefreshList, which rebuilds every row card from TextRuleStore.GetTags(), and then
 * UpdateExample, which recomputes the example code and size text. A new tag goes through
 * NameDialog, SignatureLibraryDialog and TagMaatDialog, in that order, before it is saved with an
 * empty second argument to SaveTag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TalbeNia;

using ObneVio;
namespace BeldeTix
{
    /// <summary>Beheer van de tags: de code waarmee een tag in het
    /// document begint, en per tag een bestand + grootte. Wijzigingen worden
    /// meteen opgeslagen.</summary>
    public class TagsDialog : Form
    {
        /// <summary>
        /// Set only while Load copies the stored setting into the checkbox. Without it,
        /// CheckedChanged would write the same value back and show the saved notice when the dialog
        /// opens.
        /// </summary>
        private bool _laden;
        /// <summary>
        /// Makes sure Verwerking.Kennismaking("tag", false) runs at most once per dialog instance.
        /// RefreshList runs after every change and may reach the empty-list branch many times.
        /// </summary>
        private bool _voorbeeldGeteld;

        private static string T(string key, string fallback)
        { return Lang.T(key, fallback); }

        private readonly Label lblIntro = new Label();
        private readonly CheckBox chkScan = new CheckBox();
        private readonly Label lblScanId = new Label();
        private readonly TextBox txtScanId = new TextBox();
        private readonly Label lblTags = new Label();
        private readonly Panel _list = new Panel();
        private readonly Button btnAdd = new Button();
        private readonly Label lblExample = new Label();
        private readonly TextBox txtExample = new TextBox();
        private readonly Label lblSizeHint = new Label();
        private readonly Button btnCopy = new Button();
        private readonly Label lblCopied = new Label();
        private readonly Button btnClose = new Button();
        private readonly Bewaarmelder _melder = new Bewaarmelder();
        private readonly List<Control> _rows = new List<Control>();
        /// <summary>
        /// Holds the name of the selected tag, and rows are matched to it by name. An empty or
        /// unmatched name makes UpdateExample fall back to the first stored tag.
        /// </summary>
        private string _selectie = "";

        public TagsDialog()
        {
            SuspendLayout();
            Text = T("sig_tags_title", "Werken met tags in Word");
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            StartPosition = FormStartPosition.CenterParent;
            // Passend bij de overige EvriZa-toepassingen.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(680, 628);
            MinimumSize = new Size(600, 520);
            BackColor = SystemColors.Control;
            Font = Lang.UiFont(8.25f);

            lblIntro.UseMnemonic = false;         // & is bij ons gewoon een teken
            lblIntro.Text = T("sig_tags_intro",
                "Tags zijn vooral voor een paraaf op elke pagina: jij bepaalt per pagina waar hij komt - anders dan automatisch tekenen, dat je naam zoekt. Met een tag bepaal je in het document zélf waar een handtekening komt. Je zet op die plek een korte code in de tekst — bij voorkeur in wit of in een heel klein lettertype, dan valt hij niet op. Bij het verwerken wordt de code vervangen door de handtekening.");
            lblIntro.SetBounds(16, 12, 648, 74);
            lblIntro.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            chkScan.Text = T("sig_tags_striptext", "Haal de tagtekst uit het uitvoerbestand");
            chkScan.SetBounds(16, 94, 460, 20);
            // The checkbox writes its state straight to the store, so no separate save step exists
            // for this option.
            chkScan.CheckedChanged += delegate
            {
                if (_laden) return;
                TextRuleStore.TagTekstVerwijderen = chkScan.Checked;
                _melder.Toon(null);
            };
            lblScanId.Text = T("sig_tags_scanid", "Code waarmee een tag begint");
            lblScanId.SetBounds(16, 122, 220, 16);
            txtScanId.SetBounds(240, 119, 80, 21);
            txtScanId.Leave += delegate
            {
                // Op Leave en niet per toets - per toets gaf iedere letter al
                // "opgeslagen".
                if (TextRuleStore.ScanId != txtScanId.Text)
                {
                    TextRuleStore.ScanId = txtScanId.Text;
                    _melder.Toon(null);
                }
                UpdateExample();                   // en het voorbeeld staat meteen goed
            };

            lblTags.Text = T("sig_tags_list", "Tags en hun handtekening");
            lblTags.Font = Lang.UiFont(8.25f, FontStyle.Bold);
            lblTags.SetBounds(16, 154, 400, 16);
            _list.SetBounds(16, 174, 648, 240);
            _list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;  // mee met het formaat
            _list.AutoScroll = true;
            _list.BackColor = Color.White;
            _list.BorderStyle = BorderStyle.FixedSingle;

            btnAdd.Text = T("sig_tags_add", "+ Tag toevoegen");
            btnAdd.SetBounds(16, 422, 160, 28);
            btnAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnAdd.Click += delegate { AddTag(); };

            lblExample.Text = T("sig_tags_example", "Dit zet je in het Word-document:");
            lblExample.SetBounds(16, 462, 640, 16);
            lblExample.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            txtExample.SetBounds(16, 482, 300, 21);
            txtExample.ReadOnly = true;
            txtExample.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            txtExample.Font = new Font("Consolas", 9f);
            btnCopy.Text = T("sig_tags_copy", "Kopieer");
            btnCopy.SetBounds(324, 480, 90, 26);
            btnCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnCopy.Click += delegate
            {
                // Bevestiging staat naast de knop.
                try { Clipboard.SetText(txtExample.Text); lblCopied.Text = T("sig_tags_copied", "Gekopieerd."); } catch { }
            };
            lblCopied.SetBounds(422, 485, 200, 16);
            lblCopied.ForeColor = Color.FromArgb(30, 140, 60);
            lblCopied.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblSizeHint.UseMnemonic = false;                                    // & niet als sneltoets tonen
            lblSizeHint.ForeColor = SystemColors.GrayText;
            lblSizeHint.SetBounds(16, 518, 640, 60);
            lblSizeHint.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Alles vast gepositioneerd.
            btnClose.Text = T("sig_close", "Sluiten");
            btnClose.SetBounds(574, 588, 90, 28);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.OK;
            // The notice sits just left of btnClose. btnClose is anchored right and moves when the
            // form is resized, so RechterRand is recomputed on every Resize.
            _melder.Top = btnClose.Top + 6;              // naast de knop
            _melder.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _melder.RechterRand = btnClose.Left - 12;
            Resize += delegate { _melder.RechterRand = btnClose.Left - 12; };
            FormClosing += delegate
            {
                // Sluiten met Enter verlaat het veld niet; de code wordt dan hier bewaard.
                if (TextRuleStore.ScanId != txtScanId.Text) TextRuleStore.ScanId = txtScanId.Text;
            };
            Controls.Add(_melder);
            Controls.AddRange(new Control[] { lblIntro, chkScan, lblScanId, txtScanId,
                lblTags, _list, btnAdd, lblExample, txtExample, btnCopy, lblCopied, lblSizeHint, btnClose });
            ResumeLayout(false);
            AcceptButton = btnClose;

            // _laden wraps only the checkbox assignment, because that is the only control whose
            // change event writes to the store. txtScanId saves only on Leave and FormClosing, so
            // setting its text here saves nothing.
            Load += delegate
            {
                _laden = true;
                chkScan.Checked = TextRuleStore.TagTekstVerwijderen;
                _laden = false;
                txtScanId.Text = TextRuleStore.ScanId;
                RefreshList();
                UpdateExample();
            };
        }

        /// <summary>Het voorbeeld toont de geselecteerde tag met haar
        /// grootte.</summary>
        private void UpdateExample()
        {
            // Finds the selected tag by name, else takes the first tag. With no tags, it uses a
            // placeholder name and size 25, so the example is never empty.
            var lijst = TextRuleStore.GetTags();
            Tagdefinitie sel = null;
            foreach (var t in lijst) if (t.Name == _selectie) { sel = t; break; }
            if (sel == null && lijst.Count > 0) sel = lijst[0];
            string naam = sel != null ? sel.Name : T("sig_tags_yourtag", "Naam");
            int maat = sel != null ? sel.Size : 25;
            // The second example uses a larger size, capped at the 400 maximum. A size of 25 gives
            // 40, and 395 gives 400.
            int maat2 = Math.Min(400, maat + 15);       // een grotere als tweede voorbeeld
            // The label spells out the pattern: the current ScanId, then the bracketed name part,
            // a dash, the bracketed size part and a percent sign.
            lblExample.Text = T("sig_tags_example", "Dit zet je in je Word- of Excel-document:")
                + "     " + TextRuleStore.ScanId + "[" + T("sig_tags_partname", "Tag-naam") + "]-[" + T("sig_tags_partsize", "grootte") + "]%";
            txtExample.Text = Stempelen.TagCode(TextRuleStore.ScanId, naam, maat);
            lblSizeHint.Text = string.Format(
                T("sig_tags_size", "Het getal bepaalt hoe groot de handtekening wordt: hoe hoger, hoe groter. Per plek mag een ander getal, bijvoorbeeld {0}."),
                Stempelen.TagCode(TextRuleStore.ScanId, naam, maat2));
            string handtekening = sel != null ? sel.File : "";
            // MaatTekst returns "" when the file is missing or unreadable. The extra line is added
            // only when the first size has a text, and the second size joins it only when it also
            // has one.
            string t100 = MaatTekst(handtekening, maat), a25 = MaatTekst(handtekening, maat2);
            if (t100 != "")
                lblSizeHint.Text += Environment.NewLine + t100 + (a25 == "" ? "" : "   |   " + a25);
            // Op bredere tekst (Engels, Frans) groeide de tekst tot buiten het
            // vakje - nu wordt dat gemeten en het vak meegegroeid.
            var stijl = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            // Measures the wrapped text height at the label's fixed width, with 2000 as the height
            // limit, and adds 6 pixels of padding. The label and the form only ever grow here. For
            // example, a label 60 high whose text needs 78 becomes 78 high and makes the form 18
            // pixels taller.
            int nodig = TextRenderer.MeasureText(lblSizeHint.Text, lblSizeHint.Font,
                new Size(lblSizeHint.Width, 2000), stijl).Height + 6;
            if (nodig > lblSizeHint.Height)
            {
                int groei = nodig - lblSizeHint.Height;
                lblSizeHint.Height = nodig;
                Height += groei;                 // passend bij de groeiende opmaak
            }
            lblCopied.Text = "";                  // vorig kopieer-oordeel gaat weg bij wijziging
        }

        /// <summary>Bouwt de tag-rijen opnieuw op.</summary>
        private void RefreshList()
        {
            // _rows also holds the empty-state label and button, so they are removed and disposed
            // when tags appear. Disposing also releases the event handlers of the old cards.
            foreach (var c in _rows) { _list.Controls.Remove(c); c.Dispose(); }
            _rows.Clear();
            var tags = TextRuleStore.GetTags();
            // w is the running vertical offset: the first card sits at 8, and each next one at the
            // previous top plus its height plus 6. With 54-pixel cards that gives 8, 68, 128.
            int w = 8;
            foreach (var t in tags)
            {
                var row = BuildRow(t);
                row.Location = new Point(8, w);
                _list.Controls.Add(row);
                _rows.Add(row);
                w += row.Height + 6;
            }
            // With no tags, a hint and a one-click button for a sample tag take the place of the
            // rows. Both go into _rows so the next rebuild clears them.
            if (tags.Count == 0)
            {
                var p = new Label();
                p.Text = T("sig_tags_empty", "Nog geen tags.");
                p.ForeColor = Color.FromArgb(120, 120, 120);
                p.SetBounds(12, 12, 400, 20);
                _list.Controls.Add(p);
                _rows.Add(p);
                // Met één klik een voorbeeld-tag maken.
                var start = new Button();
                start.Text = T("sig_tags_voorbeeld", "Voorbeeldtag maken (paraaf)");
                start.AutoSize = true;
                start.Location = new Point(12, 38);
                start.Click += delegate { VoorbeeldTag(); };
                _list.Controls.Add(start);
                _rows.Add(start);
                // De kennismaking wordt één keer gemeld.
                if (!_voorbeeldGeteld)
                {
                    _voorbeeldGeteld = true;
                    Verwerking.Kennismaking("tag", false);
                }
            }
        }

        /// <summary>
        /// Minimal modal prompt for a tag name, owned by this dialog.
        /// </summary>
        private sealed class NameDialog : Form
        {
            private readonly TextBox _txt = new TextBox();

            /// <summary>
            /// Returns the typed text on OK and null on cancel. OK with an empty box returns "",
            /// which AddTag treats the same as cancel.
            /// </summary>
            public static string Ask(IWin32Window owner, string title, string prompt)
            {
                using (var f = new NameDialog(title, prompt))
                    return f.ShowDialog(owner) == DialogResult.OK ? f._txt.Text : null;
            }

            private NameDialog(string title, string prompt)
            {
                Text = title;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(380, 120);
                var lbl = new Label();
                lbl.Text = prompt;
                lbl.SetBounds(12, 10, 356, 34);
                _txt.SetBounds(12, 48, 356, 21);
                var ok = new Button();
                ok.Text = Suitestijl.Tekst("KNOP_OPSLAAN", "Opslaan");
                ok.SetBounds(200, 82, 80, 26);
                ok.DialogResult = DialogResult.OK;
                var cancel = new Button();
                cancel.Text = Lang.T("sig_cancel", "Annuleren");
                cancel.SetBounds(288, 82, 80, 26);
                cancel.DialogResult = DialogResult.Cancel;
                Controls.AddRange(new Control[] { lbl, _txt, ok, cancel });
                AcceptButton = ok;
                CancelButton = cancel;
            }
        }

        /// <summary>De grootte als mm-breedte en als deel van de paginabreedte.</summary>
        private static string MaatTekst(string bestand, double procent)
        {
            // Converts the size to points with Stempelen.Breedte, then to millimetres at 72 points
            // per inch, and to a share of the A4 width of 595.276 points. If Breedte yields 144
            // points, that gives 144/72*25.4 = 50.8, shown as 51 mm, and 24.19, shown as 24%.
            try
            {
                if (string.IsNullOrEmpty(bestand) || !File.Exists(bestand)) return "";
                int pxW = ObneVio.Afbeelding.Maat(bestand).Width;
                if (pxW <= 0) return "";
                double w = Stempelen.Breedte(pxW, procent);       // de echte breedte op de pagina
                double mm = w / 72 * 25.4;
                double pct = w / 595.276 * 100.0;
                // Anything outside 1 to 400 percent of the page width shows nothing. The same goes
                // for a missing file, zero width or any exception, so callers only test for "".
                if (pct < 1.0 || pct > 400.0) return "";
                return string.Format(T("sig_tags_size_of_page", "{0}% : {1} mm breed, {2}% van de paginabreedte"),
                    (int)Math.Round(procent), (int)Math.Round(mm), (int)Math.Round(pct));
            }
            catch { return ""; }
        }

        private Control BuildRow(Tagdefinitie t)
        {
            // The highlight colour is fixed when the card is built. That is why selecting another
            // tag rebuilds the whole list instead of recolouring one card.
            bool act = t.Name == _selectie;
            var card = new Panel();
            card.Size = new Size(600, 54);
            card.BorderStyle = BorderStyle.FixedSingle;
            card.BackColor = act
                ? Color.FromArgb(229, 241, 251)
                : Color.FromArgb(251, 251, 251);
            card.Cursor = Cursors.Hand;
            // Shared by the card and its labels and thumbnail. The buttons set _selectie
            // themselves, so clicking them does not run this handler.
            EventHandler select = delegate { _selectie = t.Name; RefreshList(); UpdateExample(); };
            card.Click += select;

            var thumb = new SignThumb();
            thumb.SetBounds(4, 4, 60, 44);
            thumb.File = t.File;

            var codeLbl = new Label();
            codeLbl.SetBounds(74, 8, 300, 18);
            codeLbl.Font = Lang.UiFont(8.25f, FontStyle.Bold);
            // The code is built with the current ScanId, so a changed start code shows up on the
            // next rebuild.
            codeLbl.Text = Stempelen.TagCode(TextRuleStore.ScanId, t.Name, t.Size);

            var fileLbl = new Label();
            fileLbl.SetBounds(74, 28, 300, 18);
            fileLbl.ForeColor = Color.FromArgb(100, 100, 100);
            fileLbl.AutoEllipsis = true;
            // Bestandsnaam met de maat erbij.
            try
            {
                // Shows only the file name, with the page-size text appended when MaatTekst
                // returns one. If building the text throws, the full stored path is shown instead.
                string bestand = string.IsNullOrEmpty(t.File) ? "" : Path.GetFileName(t.File);
                string cm = MaatTekst(t.File, t.Size);      // de echte breedte op de pagina
                fileLbl.Text = cm == "" ? bestand : bestand + "  -  " + cm;
            }
            catch { fileLbl.Text = t.File; }

            var maatBtn = new Button();
            maatBtn.Text = T("sig_tags_maat", "Formaat…");
            maatBtn.SetBounds(380, 14, 78, 26);
            maatBtn.Click += delegate
            {
                // Selecting the tag first means the rebuilt list and example show this tag even
                // when the size dialog is cancelled.
                _selectie = t.Name;
                // Kies returns null without opening anything when the tag has no file or the file
                // is missing, so nothing is saved then.
                int? nieuw = TagMaatDialog.Kies(this, t.File, t.Size);
                if (nieuw.HasValue)
                {
                    t.Size = nieuw.Value;
                    // Passing the current name as the second argument makes this an update of the
                    // existing tag.
                    TextRuleStore.SaveTag(t, t.Name);
                    _melder.Toon(null);
                }
                RefreshList();
                UpdateExample();
            };

            var browseBtn = new Button();
            browseBtn.Text = T("sig_tags_pick", "Handtekening…");
            browseBtn.SetBounds(462, 14, 110, 26);
            browseBtn.Click += delegate
            {
                _selectie = t.Name;
                // Gets null on cancel. The tag and the store then stay unchanged, but the list is
                // still rebuilt.
                string nieuw = SignatureLibraryDialog.Choose(this, t.File);   // preview = huidige tag-bestand
                if (nieuw != null)
                {
                    t.File = nieuw;
                    TextRuleStore.SaveTag(t, t.Name);
                    _melder.Toon(null);
                }
                RefreshList();
                UpdateExample();
            };

            var delBtn = new Button();
            delBtn.Text = "×";
            delBtn.SetBounds(576, 4, 22, 22);
            delBtn.FlatStyle = FlatStyle.Flat;
            delBtn.FlatAppearance.BorderSize = 0;
            delBtn.BackColor = Color.FromArgb(230, 230, 230);
            delBtn.Click += delegate
            {
                // Any answer other than Yes, including closing the box, leaves the tag in place.
                if (MessageBox.Show(this, string.Format(T("sig_tags_del", "Tag \"{0}\" verwijderen?"), t.Name), "Evriza PDF Creator", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                TextRuleStore.DeleteTag(t.Name);
                _melder.Toon(null);
                RefreshList();
                UpdateExample();
            };

            // Klik op elk onderdeel (niet op de knoppen) selecteert de tag.
            codeLbl.Click += select; fileLbl.Click += select; thumb.Click += select;

            // Labels nemen de achtergrond van de kaart over.
            codeLbl.BackColor = card.BackColor; fileLbl.BackColor = card.BackColor;
            // Children are added after the card colour is set, so the labels above already copy
            // the right background.
            card.Controls.AddRange(new Control[] { thumb, codeLbl, fileLbl, maatBtn, browseBtn, delBtn });
            return card;
        }

        /// <summary>
        /// Creates a sample initials tag from HelloWorld.png in the user's Pictures folder at size
        /// 10. If that file is absent, it falls back to the normal AddTag route.
        /// </summary>
        private void VoorbeeldTag()
        {
            string beeld = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "HelloWorld.png");
            if (!File.Exists(beeld))
            {
                // Geen voorbeeldafbeelding - dan de gewone route om een tag te maken.
                AddTag();
                return;
            }
            var t = new Tagdefinitie();
            t.Name = Stempelen.MaakTagnaam(T("sig_tags_voorbeeldnaam", "paraaf"));
            // The translated sample name can clean down to an empty string, so a fixed name stands
            // in. Without it, a tag with no name would be saved.
            if (t.Name.Length == 0) t.Name = "paraaf";
            t.File = beeld;
            t.Size = 10;
            TextRuleStore.SaveTag(t, "");       // nieuw aangemaakt
            _melder.Toon(null);
            // Reports the onboarding step as done, unlike the false flag sent from the empty-list
            // branch.
            Verwerking.Kennismaking("tag", true);
            _selectie = t.Name;
            RefreshList();
            UpdateExample();
        }
        /// <summary>
        /// The order is name, then cleaned name, then file, then size, then save. Cancelling at the
        /// name or file step saves nothing, while cancelling at the size step keeps the default
        /// t.Size.
        /// </summary>
        private void AddTag()
        {
            string name = NameDialog.Ask(this,
                T("sig_tags_new", "Nieuwe tag"),
                T("sig_tags_newtext", "Naam van de tag (zonder de code ervoor, bijvoorbeeld: Mike):"));
            if (string.IsNullOrEmpty(name)) return;
            // Cleaning can remove every character, in which case the tag is abandoned quietly.
            name = Stempelen.MaakTagnaam(name);
            if (name.Length == 0) return;
            // Kies eerst het bestand, dan de grootte erbij; daarna opslaan.
            string file = SignatureLibraryDialog.Choose(this, null);   // nieuwe tag: nog geen bestand, dus geen preview
            if (file == null) return;
            var t = new Tagdefinitie();
            t.Name = name;
            t.File = file;
            // TagMaatDialog replaces a starting size outside 1 to 400 with 25, so the default
            // t.Size is always a valid start.
            int? maat = TagMaatDialog.Kies(this, file, t.Size);
            if (maat.HasValue) t.Size = maat.Value;
            TextRuleStore.SaveTag(t, "");           // nieuw aangemaakt
            _melder.Toon(null);
            _selectie = t.Name;
            RefreshList();
            UpdateExample();
        }
    }
}
