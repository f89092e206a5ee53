using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    public partial class Form1
    {
        // Na het eerste tonen krijgt de lijst (of de boom) bij het activeren de focus.
        private bool vkZetFocus;

        // Het zoekwoord waarop de setlijst het laatst is gezet.
        private string laatsteSetZoek = "";

        /// <summary>
        /// De kaartenindeling: 1 adres, 2 briefpapierset, 3 label (met het portaal), 4 e-mailbericht, en de knoppen
        /// bovenin. De verkennerindeling neemt de besturing daaruit over.
        /// </summary>
        private void MaakModerneIndeling()
        {
            // Layout is suspended while the cards are built and resumed only after the size is
            // set, so none of the placements below triggers a layout pass on its own.
            SuspendLayout();
            BackColor = KleurVorm;
            // Keep button7's own text before anything else changes it: kopieerTimer puts this text
            // back after its temporary text.
            copytobutTekst = button7.Text;
            foreach (Control c in new Control[] { panel1, panel2, panel3, panel4, panel5, label5, label7, label8, label12, pictureBox1 })
                c.Visible = false;
            // Inner width of a card: the minimum card width minus the padding on both sides.
            const int B = KAART_MIN - 2 * PAD;
            // "boven" controls stretch with the card's width and stay at the top. "onder" controls
            // stretch the same way but follow the card's bottom edge as it grows.
            AnchorStyles boven = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, onder = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // 1 · e-mailadres
            kaartAdres = MaakKaart(PAD, TOP, KAART_MIN, KAART_NOM);
            MaakKop(kaartAdres, 1, Tekst("SR_KAART_ADRES", "E-mailadres")).Anchor = boven;
            MaakVernieuwKnop(kaartAdres, KAART_MIN - 40, 12);
            btnVernieuw.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            label6.AutoSize = false;
            Verhuis(label6, kaartAdres, PAD, 40, B, 18);
            Verhuis(inpemail, kaartAdres, PAD, 60, B, 26);
            // uiBezig is set while the code fills inpemail itself. The filter then runs only for
            // typing.
            inpemail.TextChanged += (s, e) => { if (!uiBezig) PasAdresFilterToe(); };
            Verhuis(button1, kaartAdres, PAD, 90, B, 28);
            Verhuis(emaillst, kaartAdres, PAD, 92, B, 190);
            emaillst.DrawMode = DrawMode.OwnerDrawFixed;
            emaillst.ItemHeight = S(36);
            emaillst.IntegralHeight = false;
            emaillst.DrawItem += TekenAdres;
            legeAdres = new Label { ForeColor = KleurZacht, BackColor = KleurVlak };
            Verhuis(legeAdres, kaartAdres, PAD, 124, B, 60);
            // legeAdres overlaps emaillst, so it must be in front to be seen when the list is
            // empty.
            legeAdres.BringToFront();
            detailVlak = new Panel { BackColor = KleurVlak };
            Verhuis(detailVlak, kaartAdres, 8, 290, KAART_MIN - 16, 240);
            label11.AutoSize = false;
            Verhuis(label11, detailVlak, 8, 6, 220, 20);
            MaakBewerkLink(detailVlak, 232, 8, 90);
            lblAdresRegel = new Label { ForeColor = KleurZacht, AutoEllipsis = true };
            Verhuis(lblAdresRegel, detailVlak, 8, 28, 312, 18);
            MaakPortaalRij(detailVlak, 8, 312, 48);
            Verhuis(tbpswd, detailVlak, 8, 88, 276, 26);
            Verhuis(pbeye, detailVlak, 290, 88, 26, 26);
            chkPswd = new CheckBox { Text = Tekst("SR_WW_VINK", "Met dit wachtwoord op slot") };
            // Checked selects status index 0 and unchecked selects index 1. Programmatic changes
            // under uiBezig are not written back.
            chkPswd.CheckedChanged += (s, e) => { if (!uiBezig) status.SelectedIndex = chkPswd.Checked ? 0 : 1; };
            Verhuis(chkPswd, detailVlak, 8, 118, 312, 22);
            MaakKopieRegels(detailVlak, 8, 312, 146);
            Verhuis(button2, detailVlak, 8, 206, 220, 26);
            lblTelling = new Label { ForeColor = KleurZacht, AutoEllipsis = true };
            Verhuis(lblTelling, kaartAdres, PAD, KAART_NOM - 24, B, 20);
            // The list is the only control in the address card that grows both ways. Everything
            // above it stays at the top and everything below it stays at the bottom.
            emaillst.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            foreach (Control c in new Control[] { label6, inpemail, button1, legeAdres }) c.Anchor = boven;
            detailVlak.Anchor = lblTelling.Anchor = onder;

            // 2 · briefpapierset
            kaartSet = MaakKaart(2 * PAD + KAART_MIN, TOP, KAART_MIN, KAART_NOM);
            MaakKop(kaartSet, 2, Tekst("SR_KAART_SET", "Briefpapierset")).Anchor = boven;
            zoekSet = new TextBox { Font = Font };
            Verhuis(zoekSet, kaartSet, PAD, 44, B, 26);
            zoekSet.TextChanged += (s, e) => VernieuwSetLijst();
            Verhuis(lblabels, kaartSet, PAD, 76, B, 280);
            legeSets = new Label { ForeColor = KleurZacht, BackColor = KleurVlak, Text = Tekst("SR_LEEG_SETS", "Nog geen briefpapiersets.") };
            Verhuis(legeSets, kaartSet, PAD, 100, B, 60);
            legeSets.BringToFront();
            Verhuis(button6, kaartSet, PAD, 364, B, 30);
            Verhuis(btnSignSets, kaartSet, PAD, 400, B, 30);
            MaakHandtekeningKeuze(kaartSet, PAD, B, 440);
            lblabels.Anchor = emaillst.Anchor;
            foreach (Control c in new Control[] { zoekSet, legeSets }) c.Anchor = boven;
            foreach (Control c in new Control[] { button6, btnSignSets, lblHsetKop, cbHset, lnkTekenStand }) c.Anchor = onder;

            // 3 · label, en het portaal
            kaartTag = MaakKaart(3 * PAD + 2 * KAART_MIN, TOP, KAART_MIN, KAART_NOM);
            MaakKop(kaartTag, 3, Tekst("SR_KAART_TAG", "Label")).Anchor = boven;
            tagUitleg = new Label { ForeColor = KleurZacht, Text = Tekst("SR_TAG_UITLEG", "Zet dit label bovenaan uw document. SendReady leest het en haalt het uit de PDF.") };
            Verhuis(tagUitleg, kaartTag, PAD, 44, B, 54);
            label14.AutoSize = false;
            Verhuis(label14, kaartTag, PAD, 100, B, 30);
            Verhuis(button7, kaartTag, PAD, 136, B, 34);
            StijlKnop(button7, true);
            Verhuis(hintEditor, kaartTag, PAD, 176, B, 40);
            MaakKopieInfo(kaartTag, PAD, B, 176);
            linkUitleg = new LinkLabel { Text = Tekst("SR_LABEL_UITLEG", "Hoe werkt een label?"), LinkColor = KleurAccent, LinkBehavior = LinkBehavior.HoverUnderline };
            linkUitleg.Click += (s, e) => ToonUitleg();
            Verhuis(linkUitleg, kaartTag, PAD, 226, B, 20);
            MaakVwoLink(kaartTag, PAD, B, 262);
            MaakAanvraagVinkje(kaartTag, PAD, B, 286);
            MaakOvernemenLink(kaartTag, PAD, B, 312);
            MaakIkLink(kaartTag, PAD, B, 336);
            MaakOrgLink(kaartTag, PAD, B, 360);
            foreach (Control c in kaartTag.Controls) c.Anchor = boven;

            // 4 · het e-mailbericht van de set
            kaartSjabloon = MaakKaart(PAD, TOP + KAART_NOM + PAD, 3 * KAART_MIN + 2 * PAD, SJABLOON_NOM);
            MaakKop(kaartSjabloon, 4, Tekst("SR_SETCONTAIN", "Briefpapierset bevat het volgende e-mailbericht")).Anchor = boven;
            Verhuis(lbtekst, kaartSjabloon, PAD, 44, 3 * KAART_MIN - 2 * PAD, 190);
            lbtekst.Anchor = emaillst.Anchor;
            Verhuis(button4, kaartSjabloon, PAD, 240, 240, 30);
            button4.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            // bovenin
            MaakAdresbeheerKnop(0, 0, S(120), S(30));
            MaakConfirmKnop(0, 0, S(120), S(30));
            foreach (Button b in new[] { button1, button2, button3, button4, button6, btnSignSets, btnUitleg }) StijlKnop(b, false);
            kopieerTimer = new Timer { Interval = 1500 };
            // One-shot timer: it stops itself 1500 ms after a copy and restores button7's text.
            kopieerTimer.Tick += (s, e) => { kopieerTimer.Stop(); button7.Text = copytobutTekst; WerkSchermBij(); };

            Rectangle scherm = Screen.FromControl(this).WorkingArea;
            // Both the minimum and the start size are capped at the screen's working area, so a
            // small screen never gets a window larger than itself.
            MinimumSize = SizeFromClientSize(new Size(Math.Min(S(BREEDTE_MIN), scherm.Width), Math.Min(S(HOOGTE_MIN), scherm.Height)));
            ClientSize = new Size(Math.Min(S(BREEDTE_MIN), scherm.Width), Math.Min(S(HOOGTE_NOM), scherm.Height));
            // Must be set before Resize is hooked and before IndelenVenster is called, because
            // IndelenVenster does nothing while this is false.
            indelingKlaar = true;
            Resize += (s, e) => IndelenVenster();
            ResumeLayout();
            // Runs after ResumeLayout, so the set list and the screen state are built on the final
            // sizes.
            VernieuwSetLijst();
            IndelenVenster();
            WerkSchermBij();
        }

        /// <summary>Kaarten en knoppen over het venster; in de verkenner doet die dat zelf.</summary>
        private void IndelenVenster()
        {
            // The explorer layout places its own controls, and before MaakModerneIndeling the
            // cards don't exist yet.
            if (!indelingKlaar || verkenner) return;
            // Header buttons are laid out from right to left. x is the right edge still free,
            // starting one pad in from the window edge.
            int w = ClientSize.Width, pad = S(PAD), x = w - pad;
            foreach (Control c in new Control[] { pictureBox2, button3, btnUitleg, btnNaarVerkenner, btnConfirm, btnAdresbeheer })
            {
                if (c == null || !c.Visible) continue;
                // pictureBox2 has a fixed width of 30. Each button is at least 100 wide, or its
                // text width plus 24.
                int b = c == pictureBox2 ? S(30) : Math.Max(S(100), TextRenderer.MeasureText(c.Text, c.Font).Width + S(24));
                c.SetBounds(x - b, S(11), b, S(30));
                c.BringToFront();
                // Move the free edge left by this button's width plus an 8 px gap.
                x -= b + S(8);
            }
            // ChangeSaved gets whatever is left of the buttons, minus two pads, but never less
            // than 200.
            ChangeSaved.NormalePlek(S(14), Math.Max(S(200), x - S(2 * PAD)));
            // The message card takes a third of the height below TOP, between 140 and
            // SJABLOON_NOM. For example, 600 below TOP gives 200 when SJABLOON_NOM is larger.
            int sjabloon = Math.Min(S(SJABLOON_NOM), Math.Max(S(140), (ClientSize.Height - S(TOP)) / 3));
            int hoog = Math.Max(S(200), ClientSize.Height - S(TOP) - sjabloon - 2 * pad);
            // Four pads: left, right and the two gaps. For example, width 1200 with pad 16 gives
            // (1200 − 64) / 3 = 378 per column, capped at KAART_MAX.
            int kolom = Math.Min(S(KAART_MAX), (w - 4 * pad) / 3);
            kaartAdres.SetBounds(pad, S(TOP), kolom, hoog);
            kaartSet.SetBounds(2 * pad + kolom, S(TOP), kolom, hoog);
            kaartTag.SetBounds(3 * pad + 2 * kolom, S(TOP), kolom, hoog);
            kaartSjabloon.SetBounds(pad, S(TOP) + hoog + pad, w - 2 * pad, sjabloon);
        }

        /// <summary>Formaat en plek van de vorige keer (zie Form1_FormClosing), binnen een scherm.</summary>
        private void HerstelMaat()
        {
            int x, y, b, h;
            // All four values must parse; if any is missing or not a number, the default placement
            // stays.
            if (!int.TryParse(FB.linivar("SendReady", "FormLeft", ""), out x) || !int.TryParse(FB.linivar("SendReady", "FormTop", ""), out y)
                || !int.TryParse(FB.linivar("SendReady", "FormWidth", ""), out b) || !int.TryParse(FB.linivar("SendReady", "FormHeight", ""), out h))
                return;
            StartPosition = FormStartPosition.Manual;
            // A stored size smaller than MinimumSize is raised to it.
            Bounds = new Rectangle(x, y, Math.Max(b, MinimumSize.Width), Math.Max(h, MinimumSize.Height));
            FB.form_locatie_test(this);
        }

        /// <summary>Alle sets onthouden en de lijst op het zoekwoord boven de sets zetten; de keuze blijft.</summary>
        private void VernieuwSetLijst()
        {
            // The search is trimmed and lowercased; matching below is a lowercase substring test.
            string zoek = zoekSet == null ? "" : zoekSet.Text.Trim().ToLowerInvariant();
            // While a filter is active, lblabels holds only the matches. The full list is
            // therefore only taken from it when there is no filter now and none before, or when
            // nothing was captured yet. Example: typing "fa" after an empty search keeps the list
            // taken at the empty search.
            if ((zoek.Length == 0 && laatsteSetZoek.Length == 0) || alleSets.Count == 0)
                alleSets = lblabels.Items.Cast<object>().Select(o => o.ToString()).ToList();
            // The selection is taken before Clear and restored only if the item is still among the
            // matches.
            object gekozen = lblabels.SelectedItem;
            lblabels.BeginUpdate();
            lblabels.Items.Clear();
            foreach (string s in alleSets)
                if (s.ToLowerInvariant().Contains(zoek)) lblabels.Items.Add(s);
            lblabels.EndUpdate();
            laatsteSetZoek = zoek;
            if (gekozen != null && lblabels.Items.Contains(gekozen)) lblabels.SelectedItem = gekozen;
            WerkSchermBij();
        }

        /// <summary>Bij het bewaren kwamen adressen van buiten mee (het portaal, een ander programma): melden.</summary>
        private void NaNieuwsBuitenBewaren()
        {
            // The message is skipped when nothing came in, or when the form has already been
            // disposed.
            int n = Profielopslag.LaatsteVanBuiten.Count;
            if (n > 0 && !IsDisposed)
                ChangeSavedTonen(string.Format(Tekst("SR_VAN_BUITEN", "{0} adres(sen) kwamen intussen binnen en staan nu ook in de lijst."), n));
        }

        // Na het eerste tonen: wat het welkom of de proef vroeg (bevestigingen, demo), anders Confirm bij de start.
        private void Form1_FirstShown(object sender, EventArgs e)
        {
            // Unhooked at once, so this runs only on the first Shown.
            Shown -= Form1_FirstShown;
            // Only one action runs, in this order: confirmations, then the demo, then Confirm at
            // start. Confirm at start only runs when the welcome was not shown, or was accepted.
            if (OpenConfirm)
            {
                OpenConfirm = false;
                ToonBevestigingen();
            }
            else if (_demoNaWelkom)
            {
                _demoNaWelkom = false;
                if (SendReadyDemo.StartOpVerzoek(this)) HerlaadNaDemo();
            }
            else if (!_welkomGetoond || _akkoordNaWelkom)
                ConfirmBijStart();
        }

        // Het venster staat en is gemeten: de indeling en het gekozen adres opnieuw.
        private void Form1_TekenklaarAdres(object sender, EventArgs e)
        {
            IndelenVenster();
            WerkSchermBij();
        }

        // Gestart met /demostart (het dashboard): het demodocument aanbieden.
        private void Form1_NaTekenstand(object sender, EventArgs e)
        {
            if (!ToonDemoAfsluiting) return;
            // The flag is cleared before the demo starts, so the demo is offered once.
            ToonDemoAfsluiting = false;
            if (SendReadyDemo.StartOpVerzoek(this)) HerlaadNaDemo();
        }

        private void Form1_ActivatedHerlaad(object sender, EventArgs e)
        {
            VerversNaExterneDemo();
        }

        private void Form1_ActivatedVernieuw(object sender, EventArgs e)
        {
            PortaalVerversBijActivatie();
            ProefritVolgen();
        }

        private void Form1_BezwaarAnker(object sender, EventArgs e)
        {
            // One-shot: focus goes to the tree or the list only on the first activation after
            // vkZetFocus is set.
            if (!vkZetFocus) return;
            vkZetFocus = false;
            if (verkenner && boom != null) boom.Focus();
            else emaillst.Focus();
        }

        // Het venster verliest de focus: wat nog open stond (wachtwoord, kopie) eerst bewaren.
        private void Form1_BezwaarAnker2(object sender, EventArgs e)
        {
            BewaarOpenWachtwoord();
            BewaarOpenKopie();
        }
    }
}
