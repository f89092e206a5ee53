/*
 * Replaces the form's card layout with an explorer-style layout. It builds one panel filling the
 * form that holds a toolbar at the top, a label strip at the bottom and a split container between
 * them, with a tree on the left and pages on the right. MaakVerkennerIndeling creates these parts
 * in order, then hooks size, close and show events. Existing designer controls are moved into the
 * new bars, and VkBalkIndelen and VkLabelBalkIndelen place them again on every resize.
 * SetSamenvatting and HsetInhoud build multi-line text summaries of a letterhead set read from the
 * registry and of a signature set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObneVio;
using Microsoft.Win32;
namespace RalviTra
{
    public partial class Form1 : Form
    {
        private void MaakVerkennerIndeling()
        {
            // SuspendLayout is paired with ResumeLayout near the end, so the many docking changes
            // are laid out in one pass.
            SuspendLayout();
            // The card panels are only hidden, not removed, so code that still refers to them
            // keeps working.
            foreach (Control k in new Control[] { kaartAdres, kaartSet, kaartTag, kaartSjabloon })
                k.Visible = false;
            AutoScroll = false;
            AutoScrollMinSize = Size.Empty;
            vkGroep = FB.linivar("SendReady", "VerkennerGroep", "geen");
            if (adresGeraden)
                VkKiesBovensteAdres();
            // vkVet and vkKlein are kept in fields and are not disposed here.
            vkVet = new Font("Segoe UI Semibold", 9.75f);
            vkKlein = new Font("Segoe UI", 8.5f);
            vkVlak = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = KleurVorm
            };
            Controls.Add(vkVlak);
            // BringToFront keeps the new panel above the hidden card controls that share the
            // form's client area.
            vkVlak.BringToFront();
            MaakVkBalk();
            MaakVkLabelBalk();
            vkSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                FixedPanel = FixedPanel.Panel1,
                SplitterWidth = S(5),
                BackColor = KleurRand
            };
            vkSplit.Panel1.BackColor = KleurVlak;
            vkSplit.Panel2.BackColor = KleurVlak;
            vkSplit.Panel2.Padding = new Padding(S(24), S(18), S(24), S(12));
            vkVlak.Controls.Add(vkSplit);
            // Docking works from the back of the z-order to the front, so bringing the fill-docked
            // split to the front makes it take only the space left between the top bar and the
            // bottom label strip.
            vkSplit.BringToFront();
            MaakBoom();
            MaakPaginas();
            Rectangle scherm = Screen.FromControl(this).WorkingArea;
            int vr = Width - ClientSize.Width, hr = Height - ClientSize.Height;
            // Both the minimum size and the start size are clamped to the screen's working area,
            // with vr and hr adding the frame and title bar. When S(780)+vr is wider than the
            // working area, the minimum width is the working-area width.
            MinimumSize = new Size(Math.Min(S(780) + vr, scherm.Width), Math.Min(S(540) + hr, scherm.Height));
            ClientSize = new Size(Math.Min(S(1120), scherm.Width - vr), Math.Min(S(740), scherm.Height - hr));
            int split;
            // The stored splitter distance falls back to S(340) when it is missing, not a number,
            // or below S(220).
            if (!int.TryParse(FB.linivar("SendReady", "VerkennerSplit", ""), out split) || split < S(220))
                split = S(340);
            bool splitGezet = false;
            // The stored distance is applied only once the split is at least split+S(360) wide, so
            // the right pane has room for its S(340) minimum. With the default this means
            // S(340)+S(360) of width.
            vkSplit.SizeChanged += delegate
            {
                if (splitGezet || vkSplit.Width < split + S(360))
                    return;
                // The flag is set before the attempt, so a failing assignment is not retried on
                // later resizes.
                splitGezet = true;
                try
                {
                    // The distance is set before the minimum sizes, so those limits cannot reject
                    // or move it. Any exception leaves the split at its current position.
                    vkSplit.SplitterDistance = split;
                    vkSplit.Panel1MinSize = S(220);
                    vkSplit.Panel2MinSize = S(340);
                }
                catch (Exception)
                {
                }
            };
            FormClosing += delegate
            {
                try
                {
                    // The splitter position is saved on closing, and a failure to save never
                    // blocks the close.
                    FB.winivar("SendReady", "VerkennerSplit", vkSplit.SplitterDistance.ToString());
                }
                catch (Exception)
                {
                }
            };
            Shown += delegate
            {
                // Layout runs again on Shown because real client sizes and text measurements are
                // only dependable then. VkBovenaan is posted so it runs after the pending messages
                // of the first show.
                VkBalkIndelen();
                VkLabelBalkIndelen();
                VkPaginaIndelen();
                BeginInvoke(new Action(VkBovenaan));
            };
            // ChangeSaved must sit above vkVlak, or the full-form panel would cover it.
            ChangeSaved.BringToFront();
            ResumeLayout();
            // The tree is filled after ResumeLayout, when all panels have their final parents.
            VkHerbouw();
            boom.Select();
        }
        private void MaakVkBalk()
        {
            vkBalk = new Panel
            {
                Dock = DockStyle.Top,
                Height = S(TOP),
                BackColor = KleurVorm
            };
            vkVlak.Controls.Add(vkBalk);
            vkZoek = new TextBox
            {
                Font = Font
            };
            vkBalk.Controls.Add(vkZoek);
            try
            {
                // The hint text is sent to the native text box. Any exception from the native call
                // is ignored, so the toolbar is still built.
                SendMessage(vkZoek.Handle, 0x1501, (IntPtr)1, Tekst("SR_VK_ZOEK_HINT",
                    "Zoeken in adressen en sets, of een nieuw e-mailadres typen..."));
            }
            catch (Exception)
            {
            }
            // Every keystroke rebuilds the explorer view through VkHerbouw.
            vkZoek.TextChanged += (s, e) => VkHerbouw();
            vkZoek.KeyDown += VkZoekToets;
            vkKnopIndeling = new Button { Text = Tekst("SR_VK_KLASSIEK", "Klassieke indeling") };
            StijlKnop(vkKnopIndeling, false);
            vkKnopIndeling.Click += delegate
            {
                // Switching back writes the layout setting and restarts, because the card layout
                // is only built at start-up.
                FB.winivar("SendReady", "Indeling", "kaarten");
                Herstart();
            };
            Control[] knoppen = new Control[] { btnConfirm, btnAdresbeheer, vkKnopIndeling, btnUitleg, button3, pictureBox2 };
            foreach (Control c in knoppen)
            {
                // Missing designer controls are skipped, so the loop tolerates a null entry.
                if (c == null)
                    continue;
                c.Parent = vkBalk;
                c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                // Showing or hiding a button re-runs the toolbar layout so no gap is left.
                c.VisibleChanged += delegate { VkBalkIndelen(); };
            }
            vkBalk.Resize += delegate { VkBalkIndelen(); };
            vkBalk.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(KleurRand))
                    e.Graphics.DrawLine(p, 0, vkBalk.Height - 1, vkBalk.Width, vkBalk.Height - 1);
            };
        }
        /// <summary>
        /// Places controls from right to left. pictureBox2 goes at the far right, then button3,
        /// btnUitleg, vkKnopIndeling, btnConfirm and btnAdresbeheer, each left of the previous one
        /// with a gap of tus. The search box gets the space that is left on the left side.
        /// </summary>
        private void VkBalkIndelen()
        {
            if (vkBalk == null)
                return;
            int marge = S(11), h = S(SNEL_MINUTEN), tus = S(8);
            int rij = vkBalk.ClientSize.Width - S(16);
            pictureBox2.SetBounds(rij - S(SNEL_MINUTEN), marge, S(SNEL_MINUTEN), S(SNEL_MINUTEN));
            rij = pictureBox2.Left - tus;
            foreach (Tuple<Control, int> k in new Tuple<Control, int>[]
            {
                Tuple.Create<Control, int>(button3, 90), Tuple.Create<Control, int>(btnUitleg, 90),
                Tuple.Create<Control, int>(vkKnopIndeling, 120), Tuple.Create<Control, int>(btnConfirm, 120),
                Tuple.Create<Control, int>(btnAdresbeheer, 120)
            })
            {
                Control c = k.Item1;
                // Hidden buttons are skipped, so the buttons after them move right to close the
                // gap.
                if (c == null || !EigenZichtbaar(c))
                    continue;
                // The width is the listed minimum or the measured text plus padding, whichever is
                // larger. btnAdresbeheer gets S(44) of padding and the others S(24). For example,
                // button3 is at least S(90) wide and grows only when its text plus S(24) is wider.
                int breedte = Math.Max(S(k.Item2), c.Text.Length > 0 && c == btnAdresbeheer
                    ? TextRenderer.MeasureText(c.Text, c.Font).Width + S(44)
                    : TextRenderer.MeasureText(c.Text, c.Font).Width + S(24));
                c.SetBounds(rij - breedte, marge, breedte, h);
                rij = c.Left - tus;
            }
            int eindeRechts = rij;
            // The search box is capped at S(KAART_MAX) and leaves S(120) free before the buttons.
            // It then takes at least S(180), but never more than the room between the S(16) left
            // margin and an S(8) gap before the first button.
            int zoekMax = Math.Min(S(KAART_MAX), eindeRechts - S(16) - S(120));
            int zoekBreed = Math.Min(Math.Max(S(180), zoekMax), eindeRechts - S(16) - S(8));
            vkZoek.SetBounds(S(16), marge + (h - vkZoek.Height) / 2, zoekBreed, vkZoek.Height);
            ChangeSaved.NormalePlek(S(16), Math.Max(S(200), eindeRechts - vkZoek.Right - S(24)));
            ChangeSaved.Uitwijk(marge + h + S(8), S(16));
            ChangeSaved.Midden(vkZoek.Right + S(12), ClientSize.Width - eindeRechts);
            ChangeSaved.BringToFront();
        }
        /// <summary>
        /// Visibility is worked out from conditions rather than from Control.Visible, which also
        /// reads false while a parent is hidden. Any control other than btnConfirm and
        /// btnAdresbeheer counts as visible.
        /// </summary>
        private bool EigenZichtbaar(Control c)
        {
            if (c == btnConfirm)
                return FB.ConfirmKnopZichtbaar();
            if (c == btnAdresbeheer)
                return Wachtwoordportaal.Beschikbaar() && Wachtwoordportaal.VwoAkkoord();
            return true;
        }
        private static bool HeeftLabelbericht(string set)
        {
            try
            {
                // The message is a text file per set under LocalApplicationData\Evriza. An
                // exception, for example from a set name with invalid path characters, counts as
                // no message.
                string pad = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Evriza", "Email_user_" + set + ".txt");
                return File.Exists(pad);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the summary lines joined by newlines. If an exception occurs partway, the catch
        /// keeps the lines gathered so far and returns that partial summary.
        /// </summary>
        private string SetSamenvatting(string set)
        {
            List<string> regels = new List<string>();
            // The virtual standard set gets two fixed lines, with no registry reads.
            if (IsVirtueleStandaard(set))
                return Tekst("SR_VK_SET_STANDAARD", "Huisstijl: briefpapier en e-mailtekst van de set Standaard")
                       + Environment.NewLine + Tekst("SR_VK_SET_MAIL_GEEN", "geen eigen e-mailbericht");
            try
            {
                if (string.Equals(set, FB.linivar("Overlay_DB", "Standaard_set", ""), StringComparison.OrdinalIgnoreCase))
                    regels.Add(Tekst("SR_VK_SET_STANDAARD",
                        "Huisstijl: briefpapier en e-mailtekst van de set Standaard"));
                // Each layer's Opt2 number picks one of these text keys for its page choice. A
                // value that will not parse counts as 0, and one out of range adds no suffix. For
                // example, Opt2 "3" shows the lh_po_rest text, and "12" shows only the file name.
                string[] laagletters = new string[] {
                    "lh_po_none", "lh_po_all", "lh_po_first", "lh_po_rest", "lh_po_range",
                    "lh_po_odd", "lh_po_even", "lh_po_nth", "lh_po_last", "lh_po_notlast"
                };
                List<string> lagen = new List<string>();
                // This key is opened only to check that the set exists. The value names are read
                // in order through FB.WaardenamenOpVolgorde on the same path.
                using (RegistryKey sl = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\Overlay_DB\\Set_Def\\" + set))
                {
                    if (sl != null)
                        foreach (string regNaam in FB.WaardenamenOpVolgorde(FB.IniFile(null) + "\\Overlay_DB\\Set_Def\\" + set))
                        {
                            string bestand = FB.linivar("Overlay_DB\\Ovl_Def\\" + regNaam, "File", "");
                            // Layers without a file are left out of the list.
                            if (bestand.Length == 0)
                                continue;
                            int opt2Int;
                            int.TryParse(FB.linivar("Overlay_DB\\Ovl_Def\\" + regNaam, "Opt2", "0"), out opt2Int);
                            string letter = opt2Int >= 0 && opt2Int < laagletters.Length
                                ? Tekst(laagletters[opt2Int], "") : "";
                            lagen.Add(Path.GetFileName(bestand) +
                                (letter.Length > 0 ? " (" + letter.TrimEnd('.', '…') + ")" : ""));
                        }
                }
                // FrontBack "0" means the letterhead lies over the content. Any other value,
                // including the default "1", means it lies behind.
                bool ervoor = FB.linivar("Overlay_DB\\Set_Opt\\" + set, "FrontBack", "1") == "0";
                regels.Add(Tekst("SR_VK_SET_LAGEN", "Briefpapier") + ": "
                    + (lagen.Count > 0 ? string.Join(", ", lagen.ToArray()) : Tekst("SR_VK_HSET_NIETS", "(niets)"))
                    + "  ·  " + (ervoor ? Tekst("SR_VK_SET_VOOR", "over de inhoud") : Tekst("SR_VK_SET_ACHTER", "achter de inhoud")));
                List<string> voor = new List<string>();
                List<string> achter = new List<string>();
                Dictionary<string, string[]> blokken = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                using (RegistryKey ap = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\Overlay_DB\\Add_pages"))
                {
                    if (ap != null)
                        foreach (string naam in ap.GetValueNames())
                        {
                            // Add_pages value names have three ';'-separated parts: key, flag and
                            // path. The limit of 3 keeps any further ';' inside the path. Names
                            // with fewer parts are ignored, and a repeated key keeps the last one
                            // read.
                            string[] d = naam.Split(new char[] { ';' }, 3);
                            if (d.Length == 3)
                                blokken[d[0]] = d;
                        }
                }
                using (RegistryKey pk = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\Overlay_DB\\Add_pages_connect"))
                {
                    if (pk != null)
                        foreach (string k in pk.GetValueNames())
                        {
                            // Add_pages_connect names are "set;key". Only names for this set whose
                            // key is found in blokken count. Flag "1" makes an end page, any other
                            // flag a front page. For example, "Offerte;7" with Add_pages
                            // "7;1;C:\x\a.pdf" adds "a.pdf" to the Achterblad line of Offerte.
                            string[] d = k.Split(new char[] { ';' }, 2);
                            string[] pad;
                            if (d.Length != 2 || !string.Equals(d[0], set, StringComparison.OrdinalIgnoreCase)
                                || !blokken.TryGetValue(d[1], out pad))
                                continue;
                            (pad[1] == "1" ? achter : voor).Add(Path.GetFileName(pad[2]));
                        }
                }
                if (voor.Count > 0) regels.Add(Tekst("SR_VK_SET_VOORBLAD", "Voorblad") + ": " + string.Join(", ", voor.ToArray()));
                if (achter.Count > 0) regels.Add(Tekst("SR_VK_SET_ACHTERBLAD", "Achterblad") + ": " + string.Join(", ", achter.ToArray()));
                List<string> email = new List<string>();
                // UseTemplate "1" takes priority over a label message file. Without either, the
                // line says there is no own message.
                email.Add(FB.linivar("Overlay_DB\\Set_Opt\\" + set, "UseTemplate", "0") == "1"
                    ? Tekst("SR_VK_SET_MAIL_EIGEN", "eigen e-mailbericht")
                    : HeeftLabelbericht(set) ? Tekst("SR_VK_SET_MAIL_LABEL", "eigen e-mailbericht bij een label")
                    : Tekst("SR_VK_SET_MAIL_GEEN", "geen eigen e-mailbericht"));
                if (SetBeveiliging.Lees(set).Beveiligen)
                    email.Add(Tekst("SR_VK_SET_BEVEILIGD", "beveiligd met een wachtwoord"));
                if (SetOndertekening.Aan(set))
                    email.Add(Tekst("SR_VK_SET_ONDERTEKEND", "digitaal ondertekend (certificaat)"));
                regels.Add(string.Join("  ·  ", email.ToArray()));
            }
            catch (Exception)
            {
            }
            return string.Join(Environment.NewLine, regels.ToArray());
        }
        /// <summary>
        /// Returns an empty string when the signature set cannot be read. Otherwise it returns
        /// three lines, where an empty list shows "(niets)", rules are put in quotes and tags get
        /// the Tekenopslag.ScanId prefix.
        /// </summary>
        private string HsetInhoud(string naam)
        {
            Handtekeningset set = Handtekeningsets.Lees(naam, null);
            if (set == null)
                return "";
            Func<List<string>, string> lid = (l) => l.Count == 0 ? Tekst("SR_VK_HSET_NIETS", "(niets)") : string.Join(", ", l.ToArray());
            return Tekst("SIG_HOME_VAST", "Vaste plekken") + ": " + lid(set.Vast) + Environment.NewLine +
                Tekst("SR_VK_REGELS", "Tekenregels") + ": " + lid(set.Regels.Select(r => "“" + r + "”").ToList()) + Environment.NewLine +
                Tekst("SR_VK_TAGS", "Tags") + ": " + lid(set.Tags.Select(t => ObneVio.Tekenopslag.ScanId + t).ToList());
        }
        private void MaakVkLabelDelen()
        {
            vkDelen = new LinkLabel[3];
            for (int i = 0; i < 3; i++)
            {
                // A copy of i is captured because every handler would otherwise share the loop
                // variable and see its final value, 3.
                int welk = i;
                LinkLabel l = new LinkLabel
                {
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f),
                    LinkColor = KleurAccent,
                    ActiveLinkColor = KleurAccent,
                    LinkBehavior = LinkBehavior.HoverUnderline,
                    BackColor = KleurAccentLicht,
                    UseMnemonic = false
                };
                l.LinkClicked += delegate { VkSpringNaarDeel(welk); };
                vkDelen[i] = l;
                vkLabelBalk.Controls.Add(l);
            }
        }
        /// <summary>
        /// The three links show the chosen address, letterhead set and signature set, or a grey
        /// prompt when nothing is chosen. The strip is laid out again because the text widths
        /// change.
        /// </summary>
        private void VkLabelDelenBij()
        {
            if (vkDelen == null)
                return;
            string adr = emaillst.SelectedIndex >= 0 ? emaillst.SelectedItem.ToString() : "";
            string laag = lblabels.SelectedIndex >= 0 ? lblabels.SelectedItem.ToString() : "";
            string hset = GekozenHandtekeningset();
            vkDelen[0].Text = "① " + (adr.Length > 0 ? adr : Tekst("SR_VK_DEEL_ADRES", "e-mailadres kiezen"));
            vkDelen[1].Text = "② " + (laag.Length > 0 ? laag : Tekst("SR_VK_DEEL_SET", "briefpapierset kiezen"));
            vkDelen[2].Text = "③ " + (hset.Length > 0 ? hset : Tekst("SR_VK_DEEL_HSET",
                "geen handtekeningset: werkbalk of lint beslist"));
            vkDelen[0].LinkColor = adr.Length > 0 ? KleurAccent : KleurZacht;
            vkDelen[1].LinkColor = laag.Length > 0 ? KleurAccent : KleurZacht;
            vkDelen[2].LinkColor = hset.Length > 0 ? KleurAccent : KleurZacht;
            VkLabelBalkIndelen();
        }
        private void VkSpringNaarDeel(int welk)
        {
            if (boom == null)
                return;
            // Builds the tree key for the chosen item. For example, link 1 with set "Offerte"
            // selected looks for "set/i/Offerte". If that node is missing, the section root "adr",
            // "set" or "hs" is used instead.
            string doel = welk == 0
                ? (emaillst.SelectedIndex >= 0 ? "adr/i/" + emaillst.SelectedItem : "adr")
                : welk == 1
                    ? (lblabels.SelectedIndex >= 0 ? "set/i/" + lblabels.SelectedItem : "set")
                    : (GekozenHandtekeningset().Length > 0 ? "hs/vast/i/" + GekozenHandtekeningset() : "hs");
            TreeNode n = Zoek(doel);
            if (n == null)
                n = welk == 0 ? Zoek("adr") : welk == 1 ? Zoek("set") : Zoek("hs");
            if (n == null)
                return;
            // The parent is expanded so the selected node can be shown.
            if (n.Parent != null)
                n.Parent.Expand();
            boom.SelectedNode = n;
            n.EnsureVisible();
            boom.Focus();
        }
        private void MaakVkLabelBalk()
        {
            vkLabelBalk = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = S(100),
                BackColor = KleurAccentLicht
            };
            vkVlak.Controls.Add(vkLabelBalk);
            vkLabelKop = new Label
            {
                AutoSize = false,
                Text = Tekst("SR_VK_LABEL_IS", "Label ="),
                ForeColor = KleurZacht,
                Font = new Font("Segoe UI Semibold", 8.5f)
            };
            vkLabelBalk.Controls.Add(vkLabelKop);
            MaakVkLabelDelen();
            // The designer's label controls move into the strip and are forced visible, whatever
            // state they had in the card layout.
            Control[] eigen = new Control[] { label14, button7, hintEditor, lblKopieInfo };
            foreach (Control c in eigen)
            {
                if (c == null)
                    continue;
                c.Parent = vkLabelBalk;
                c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                c.Visible = true;
            }
            label14.BackColor = KleurAccentLicht;
            label14.TextAlign = ContentAlignment.MiddleLeft;
            lblKopieInfo.BackColor = KleurAccentLicht;
            if (hintEditor != null)
            {
                hintEditor.BackColor = KleurAccentLicht;
                hintEditor.TextAlign = ContentAlignment.TopLeft;
            }
            vkLabelBalk.Resize += delegate { VkLabelBalkIndelen(); };
            vkLabelBalk.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(KleurRand))
                    e.Graphics.DrawLine(p, 0, 0, vkLabelBalk.Width, 0);
            };
        }
        /// <summary>
        /// Gives button7 a column S(190) wide at the right, vertically centred. The text column,
        /// tekstRechts wide, takes the rest after three margins.
        /// </summary>
        private void VkLabelBalkIndelen()
        {
            if (vkLabelBalk == null)
                return;
            int marge = S(18), knopB = S(190);
            int tekstRechts = vkLabelBalk.ClientSize.Width - marge * 3 - knopB;
            int kopB = TextRenderer.MeasureText(vkLabelKop.Text, vkLabelKop.Font).Width + S(4);
            vkLabelKop.SetBounds(marge, S(10), kopB, S(18));
            if (vkDelen != null)
            {
                int x = marge + kopB, tussen = S(14);
                for (int i = 0; i < 3; i++)
                {
                    vkDelen[i].AutoSize = false;
                    int betelB = TextRenderer.MeasureText(vkDelen[i].Text, vkDelen[i].Font).Width + S(4);
                    int deelRechts = marge + tekstRechts;
                    // Each link gets its measured width, cut to the room left before the text
                    // column ends and shown with an ellipsis. Math.Max keeps the width at 0 once x
                    // has passed that edge.
                    vkDelen[i].SetBounds(x, S(10), Math.Max(0, Math.Min(betelB, deelRechts - x)), S(18));
                    vkDelen[i].AutoEllipsis = true;
                    x += vkDelen[i].Width + tussen;
                }
            }
            label14.SetBounds(marge, S(28), Math.Max(S(100), tekstRechts), S(32));
            lblKopieInfo.SetBounds(marge, S(62), Math.Max(S(100), tekstRechts), S(34));
            // hintEditor and lblKopieInfo share the same bounds in the strip.
            if (hintEditor != null)
                hintEditor.SetBounds(marge, S(62), Math.Max(S(100), tekstRechts), S(34));
            button7.SetBounds(vkLabelBalk.ClientSize.Width - marge - knopB,
                (vkLabelBalk.ClientSize.Height - S(40)) / 2, knopB, S(40));
            // The label font is adjusted last, after label14 has its final size.
            PasLabelFontAan();
        }
        private void MaakBoom()
        {
            boom = new TreeView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                DrawMode = TreeViewDrawMode.OwnerDrawAll,
                FullRowSelect = true,
                ShowLines = false,
                ShowPlusMinus = false,
                ShowRootLines = false,
                HideSelection = false,
                HotTracking = false,
                ShowNodeToolTips = true,
                ItemHeight = S(28),
                Indent = S(16),
                Font = Font,
                BackColor = KleurVlak
            };
            vkSplit.Panel1.Controls.Add(boom);
            // The count label is docked at the bottom of the left pane. The tree is then brought
            // to the front, so its fill docking leaves room for the label.
            lblTelling.Parent = vkSplit.Panel1;
            lblTelling.Dock = DockStyle.Bottom;
            lblTelling.Height = S(26);
            lblTelling.Padding = new Padding(S(10), S(4), S(6), 0);
            lblTelling.BackColor = KleurVlak;
            boom.BringToFront();
            // The native settings are applied on every handle creation, because they belong to the
            // handle and would be lost if it were created again. Errors are ignored.
            boom.HandleCreated += delegate
            {
                try
                {
                    SendMessage(boom.Handle, 0x112C, (IntPtr)4, (IntPtr)4);
                    SetWindowLong(boom.Handle, -16, GetWindowLong(boom.Handle, -16) | 0x8000);
                }
                catch (Exception)
                {
                }
            };
            boom.DrawNode += VkTekenKnoop;
            boom.BeforeSelect += delegate (object s, TreeViewCancelEventArgs e) { vkNetAangewezen = true; };
            boom.NodeMouseClick += VkKlik;
            // vkBezig suppresses these reactions while the tree is being rebuilt in code, so only
            // user actions select items or change the recorded open nodes.
            boom.AfterSelect += delegate (object s, TreeViewEventArgs e) { if (!vkBezig) VkKies(e.Node); };
            // vkOpen keeps the names of expanded nodes. The tree is invalidated because owner
            // drawing paints the expand state itself.
            boom.AfterExpand += delegate (object s, TreeViewEventArgs e) { if (!vkBezig) vkOpen.Add(e.Node.Name); boom.Invalidate(); };
            boom.AfterCollapse += delegate (object s, TreeViewEventArgs e) { if (!vkBezig) vkOpen.Remove(e.Node.Name); boom.Invalidate(); };
            boom.KeyDown += VkToets;
            boom.Resize += delegate { boom.Invalidate(); };
            vkMenu = new ContextMenuStrip();
            // The menu items are filled in when the menu opens.
            vkMenu.Opening += VkMenuOpent;
            boom.ContextMenuStrip = vkMenu;
        }
    }
}
