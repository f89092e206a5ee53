/*
 * Builds and lays out the right-hand pages of Form1's explorer view: an address page, a
 * stationery-set page and an info page, all docked into vkSplit's second panel and created hidden.
 * MaakPaginas creates new controls, moves existing form controls onto those pages and hooks
 * Resize, VisibleChanged and LocationChanged events to the layout code. VkPaginaIndelen then
 * computes every bound from measured text and the pages' client sizes. VkVlakLater defers that
 * work through BeginInvoke, and the vkVlakBezig and vkVlakGepland flags stop it from re-entering
 * or being queued twice. The remaining methods build a state string from the lists, sort and group
 * address entries, pick the first one, match search text and create tree nodes tagged with a
 * VkKnoop.
 */
using ObneVio;
using TalbeNia;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RalviTra
{
    public partial class Form1
    {
        /// <summary>
        /// Node kinds stored in VkKnoop.Soort by VkNode. The first five have explicit values 0 to
        /// 4, and the rest continue implicitly from 5 (HsetGeen) to 19 (Regel).
        /// </summary>
        internal enum Vk
        {
            Groep = 0, Adres = 1, Set = 2, SetNieuw = 3, Info = 4,
            /// <summary>
            /// These values are implicit, so inserting a member here shifts the number of every
            /// member after it.
            /// </summary>
            HsetGeen, Hset, Toevoegen, TakSet, TakHand, TakAdres, TakVast, TakAuto, Org, Leeg, Confirm, Tags, Tag, Regels, Regel
        }

        // VkKnoop: the copy built is BraneNor_Verkenner.cs's (it also carries Slot, Open and Data)

        private void MaakPaginas()
        {
            // All three pages fill this same panel and start hidden, so they overlap, and which
            // one shows depends only on their Visible flags.
            SplitterPanel rechts = vkSplit.Panel2;

            pgAdres = new Panel { Dock = DockStyle.Fill, BackColor = KleurVlak, Visible = false };
            rechts.Controls.Add(pgAdres);
            // Moving detailVlak onto pgAdres is what enables VkAdresVlakIndelen, which returns
            // early unless detailVlak.Parent is pgAdres. The Left|Top anchor keeps the panel from
            // stretching, so only the layout code sizes it.
            detailVlak.Parent = pgAdres;
            detailVlak.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            vkLnkNieuw = new LinkLabel
            {
                AutoSize = false,
                Text = Tekst("SR_VK_NIEUW", "Nieuw adres..."),
                TextAlign = ContentAlignment.TopRight,
                LinkColor = KleurAccent,
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            vkLnkNieuw.Click += delegate { VkNieuwAdres(); };
            detailVlak.Controls.Add(vkLnkNieuw);
            // The link sits inside detailVlak among existing controls, so it is brought to the
            // front to stay clickable where it overlaps them.
            vkLnkNieuw.BringToFront();
            pgAdres.Resize += delegate { VkPaginaIndelen(); };

            // Showing, hiding or moving any of these controls changes the vertical stacking of the
            // address panel, so each change queues a relayout, and null entries are skipped. When
            // VkAdresVlakIndelen moves them itself, vkVlakBezig is already true and VkVlakLater
            // ignores the events, which prevents a layout loop.
            foreach (Control c in new Control[] { chkPortaal, lnkPortaal, tbpswd, chkPswd })
            {
                if (c == null) continue;
                c.VisibleChanged += delegate { VkVlakLater(); };
                c.LocationChanged += delegate { VkVlakLater(); };
            }

            pgSet = new Panel { Dock = DockStyle.Fill, BackColor = KleurVlak, Visible = false };
            rechts.Controls.Add(pgSet);
            vkSetKop = new Label { AutoSize = false, AutoEllipsis = true, UseMnemonic = false, Font = new Font("Segoe UI Semibold", 13f), ForeColor = KleurTekst };
            vkSetSub = new Label { AutoSize = false, AutoEllipsis = true, UseMnemonic = false, ForeColor = KleurZacht };
            vkSetSub.AutoEllipsis = false;
            vkKnopBrief = new Button { Text = Tekst("SR_VK_SET_BEWERKEN", "Briefpapierset bewerken...") };
            StijlKnop(vkKnopBrief, false);
            vkKnopBrief.Click += delegate
            {
                // The selected label is handed to FB.winivar under "Run"/"LastSet" before
                // SetsBeheren runs. Any exception from that call is swallowed so the dialog opens
                // regardless.
                if (lblabels.SelectedIndex >= 0)
                    try { FB.winivar("Run", "LastSet", lblabels.SelectedItem.ToString()); }
                    catch (Exception) { }
                SetsBeheren();
            };
            vkMailKop = new Label { AutoSize = false, Font = new Font("Segoe UI Semibold", 9.75f), ForeColor = KleurTekst };
            vkMailVb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Font = new Font("Segoe UI", 9.5f), WordWrap = true };
            pgSet.Controls.AddRange(new Control[] { vkSetKop, vkSetSub, vkKnopBrief, vkMailKop, vkMailVb });
            // These three controls are moved onto pgSet, but each VkPaginaIndelen pass hides
            // label12 and lbtekst again, so only button4 stays visible there.
            foreach (Control c in new Control[] { button4, label12, lbtekst })
            {
                c.Parent = pgSet;
                c.Anchor = AnchorStyles.Left | AnchorStyles.Top;
                c.Visible = true;
            }
            label12.Font = new Font("Segoe UI Semibold", 9.75f);
            lbtekst.BorderStyle = BorderStyle.FixedSingle;

            pgSet.Resize += delegate { VkPaginaIndelen(); };

            // A top-down, non-wrapping, scrolling flow panel stacks whatever is added to it
            // vertically, in insertion order.
            pgInfo = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = KleurVlak, Visible = false };
            rechts.Controls.Add(pgInfo);
            infoKop = new Label { AutoSize = true, UseMnemonic = false, Font = new Font("Segoe UI Semibold", 13f), ForeColor = KleurTekst, Margin = new Padding(0, 0, 0, S(2)) };
            infoSub = new Label { AutoSize = true, UseMnemonic = false, ForeColor = KleurZacht, Margin = new Padding(0, 0, 0, S(12)) };
            infoTekst = new Label { AutoSize = true, UseMnemonic = false, ForeColor = KleurTekst, Margin = new Padding(0, 0, 0, S(14)) };

            pgInfo.Resize += delegate { VkPaginaIndelen(); };
            vkGroepKeus = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = new Padding(0, 0, 0, S(14)) };
            Label kopGroep = new Label { AutoSize = true, Text = Tekst("SR_VK_GROEP_KOP", "Groeperen op"), ForeColor = KleurZacht, Margin = new Padding(0, S(5), S(10), 0) };
            vkGroepKeus.Controls.Add(kopGroep);
            foreach (Tuple<string, string> keuze in new[] {
                Tuple.Create("bedrijf", Tekst("SR_VK_GROEP_BEDRIJF", "Bedrijf")),
                Tuple.Create("laag", Tekst("SR_ADRES_ZICHTBAAR", "Zichtbaar voor")),
                Tuple.Create("geen", Tekst("SR_VK_GROEP_GEEN", "Niet groeperen")) })
            {
                // Each radio button's handler uses its own copy of the grouping key, so a click
                // applies that option's key and not the last one in the loop.
                string groepering = keuze.Item1;
                // Checked is set in the initializer before the handler is attached, so creating
                // the buttons does not call ZetGroepering.
                RadioButton rb = new RadioButton
                {
                    AutoSize = true, Text = keuze.Item2, Tag = groepering, Checked = vkGroep == groepering,
                    Margin = new Padding(0, S(2), S(14), 0)
                };
                // CheckedChanged fires on the button being cleared as well as on the one being
                // set, and the Checked test limits ZetGroepering to the newly chosen option.
                rb.CheckedChanged += delegate { if (rb.Checked) ZetGroepering(groepering); };
                vkGroepKeus.Controls.Add(rb);
            }
            vkKnopNieuw = InfoKnop(Tekst("SR_VK_NIEUW", "Nieuw adres..."), true, delegate { VkNieuwAdres(); });
            vkKnopVernieuw = InfoKnop(Tekst("SR_VK_VERVERSEN", "Verversen uit het portaal"), false, delegate { VernieuwUitPortaal(); });
            vkKnopConfirm = InfoKnop(Tekst("SR_VK_CONFIRM_OPENEN", "Bevestigingen openen..."), true, delegate
            {
                if (btnConfirm != null) btnConfirm.PerformClick();
            });
            // The caption is empty at creation. The click passes the search text trimmed and
            // lower-cased, which is the form Past expects.
            vkKnopToevoegen = InfoKnop("", true, delegate { VkVoegToe(vkZoek.Text.Trim().ToLowerInvariant()); });
            vkPoortTekst = new Label { AutoSize = true, ForeColor = Color.Firebrick, UseMnemonic = false, Margin = new Padding(0, S(4), 0, S(8)) };
            // The click runs Poort first and then VkNaPoort, in that order.
            vkPoortKnop = InfoKnop("", true, delegate { Poort(); VkNaPoort(); });
            lnkOrgUitleg = new LinkLabel
            {
                AutoSize = false,
                Text = Tekst("SR_ORGUITLEG_LINK", "Hoe werkt het organisatiewachtwoord?"),
                LinkColor = KleurAccent,
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            lnkOrgUitleg.Click += delegate { using (OrgUitlegForm f = new OrgUitlegForm()) f.ShowDialog(this); };

            // The overview is created hidden and without a parent. VkPaginaIndelen sizes it only
            // once it has a parent, and it uses different rules for pgAdres and pgInfo.
            vkConfirm = new ConfirmOverzicht(true) { Visible = false, BackColor = KleurVlak, Margin = new Padding(0, S(6), 0, 0), OpmerkingHoogte = S(96) };
            vkConfirm.Kop = Tekst("SR_CONFIRM_KNOP", "Bevestigingen");

            vkConfirm.MaakBediening(() => this);
            foreach (Control rij in new Control[] { button6, btnSignSets })
            {
                // The cast requires both controls to be Buttons, and it throws otherwise.
                StijlKnop((Button)rij, false);
                rij.Margin = new Padding(0, 0, 0, S(8));
                rij.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            }
            lnkTekenStand.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            lnkTekenStand.Margin = new Padding(0, 0, 0, S(12));
            // Both the sign-sets button and the status link trigger the same rebuild.
            btnSignSets.Click += delegate { VkHerbouw(); };
            lnkTekenStand.Click += delegate { VkHerbouw(); };

            foreach (Control r in new Control[] { lnkVwo, chkAanvraag, lnkOrg, lnkIk })
            {
                if (r == null) continue;
                r.Anchor = AnchorStyles.Left | AnchorStyles.Top;
                r.Margin = new Padding(0, 0, 0, S(8));
                LinkLabel ll = r as LinkLabel;
                if (ll != null) ll.TextAlign = ContentAlignment.MiddleLeft;
            }
        }

        /// <summary>
        /// Creates a button with an S(8) bottom margin and the primary or secondary style, attaches
        /// the click handler and returns it unparented.
        /// </summary>
        private Button InfoKnop(string tekst, bool primair, EventHandler klik)
        {
            Button knop = new Button { Text = tekst, Margin = new Padding(0, 0, 0, S(8)) };
            StijlKnop(knop, primair);
            knop.Click += klik;
            return knop;
        }

        /// <summary>
        /// Lays out all three pages in one pass, whichever is visible. The address panel's width is
        /// the page width clamped between S(300) and S(620). Taking S as returning its argument, a
        /// 250-wide page gives 300 and an 800-wide page gives 620.
        /// </summary>
        private void VkPaginaIndelen()
        {
            // Resize events can arrive before MaakPaginas has created the pages, and this guard
            // covers that case.
            if (pgAdres == null) return;
            int breedte = S(620);
            detailVlak.SetBounds(0, 0, Math.Min(Math.Max(S(300), pgAdres.ClientSize.Width), breedte), detailVlak.Height);
            VkAdresVlakIndelen();

            // briefpapierset
            int bs = pgSet.ClientSize.Width;
            int sy = 0;
            vkSetKop.SetBounds(0, sy, bs, S(30));
            sy += S(30);
            // The subtitle is measured with word wrap at the page width. "X" stands in for empty
            // text so the label keeps one line of height instead of zero.
            int hSelSub = System.Windows.Forms.TextRenderer.MeasureText(vkSetSub.Text.Length > 0 ? vkSetSub.Text : "X", vkSetSub.Font, new Size(bs, 0), TextFormatFlags.WordBreak).Height;
            vkSetSub.SetBounds(0, sy, bs, hSelSub);
            sy += hSelSub + S(14);
            // Each button is its text width plus S(28), with a minimum of S(190) or S(170). The
            // edit button sits S(8) to the right of button4 on the same row.
            int w1 = Math.Max(S(190), TextRenderer.MeasureText(button4.Text, button4.Font).Width + S(28));
            button4.SetBounds(0, sy, w1, S(32));
            int wb = Math.Max(S(170), TextRenderer.MeasureText(vkKnopBrief.Text, vkKnopBrief.Font).Width + S(28));
            vkKnopBrief.SetBounds(button4.Right + S(8), sy, wb, S(32));
            sy += S(48);
            label12.Visible = lbtekst.Visible = false;
            vkMailKop.SetBounds(0, sy, bs, S(22));
            sy += S(26);
            // The mail preview takes the rest of the page height, but at least S(60), so on a very
            // short page it runs past the bottom.
            vkMailVb.SetBounds(0, sy, bs, Math.Max(S(60), pgSet.ClientSize.Height - sy));
            // This is the info page width minus S(4), capped at S(620) and at least S(200). A
            // 500-wide page gives 496, and a 100-wide page gives 200.
            int breedte0 = Math.Max(S(200), Math.Min(pgInfo.ClientSize.Width - S(4), breedte));
            // For AutoSize labels, a MaximumSize with height 0 makes them wrap at breedte0 while
            // their height stays free.
            foreach (Label l in new[] { infoKop, infoSub, infoTekst }) l.MaximumSize = new Size(breedte0, 0);
            if (vkPoortTekst != null) vkPoortTekst.MaximumSize = new Size(breedte0, 0);
            if (vkLnkReserve != null) vkLnkReserve.MaximumSize = new Size(breedte0, 0);
            // Each button's width is its text plus S(32), at least S(240) but never wider than
            // breedte0. With text 300 wide and breedte0 496, the width is 332.
            foreach (Control k in new Control[] { button6, btnSignSets, vkKnopNieuw, vkKnopVernieuw, vkKnopConfirm, vkKnopToevoegen, vkPoortKnop })
                k.Size = new Size(Math.Min(breedte0, Math.Max(S(240), TextRenderer.MeasureText(k.Text, k.Font).Width + S(32))), S(32));
            foreach (Control r in new Control[] { lnkTekenStand, lnkVwo, lnkOrg, lnkIk, lnkOrgUitleg })
                if (r != null) r.Size = new Size(breedte0, S(22));
            if (chkAanvraag != null) chkAanvraag.Size = new Size(breedte0, S(24));

            // De groeperingskeus blijft binnendeze breedte, zodat ze nooit in het vlak steekt.
            vkGroepKeus.MaximumSize = new Size(breedte0, 0);

            // Compact mode gives a fixed height of S(56). Otherwise the overview fills the
            // remaining height of its parent page.
            if (vkConfirm != null && vkConfirm.Parent != null)
            {
                bool compact = vkConfirm.Compact;
                if (vkConfirm.Parent == pgAdres)
                {
                    // The overview is placed S(10) below detailVlak, so it relies on
                    // VkAdresVlakIndelen having set detailVlak.Height, which happens earlier in
                    // this method.
                    int confTop = detailVlak.Bottom + S(10);
                    vkConfirm.SetBounds(0, confTop, Math.Max(S(300), pgAdres.ClientSize.Width - S(8)), vkConfirm.Height);
                    vkConfirm.Height = compact ? S(56) : Math.Max(S(260), pgAdres.ClientSize.Height - confTop - S(4));
                }
                else if (vkConfirm.Parent == pgInfo)
                {
                    // Forcing the flow layout first makes vkConfirm.Top current before the
                    // remaining height below it is computed.
                    pgInfo.PerformLayout();
                    vkConfirm.Width = Math.Max(S(300), pgInfo.ClientSize.Width - S(8));
                    vkConfirm.Height = compact ? S(56) : Math.Max(vkConfirm.MinimaleHoogte, pgInfo.ClientSize.Height - vkConfirm.Top - S(8));
                }
            }
        }

        /// <summary>
        /// Nothing is queued while the explorer is off, while a layout is running, while one is
        /// already queued, or before the handle exists, since BeginInvoke needs a handle. The flag
        /// is cleared inside the queued call so later changes can queue again.
        /// </summary>
        private void VkVlakLater()
        {
            if (!verkenner || vkVlakBezig || vkVlakGepland || !IsHandleCreated) return;
            vkVlakGepland = true;
            BeginInvoke(new Action(delegate { vkVlakGepland = false; VkPaginaIndelen(); }));
        }

        private void VkAdresVlakIndelen()
        {
            // vkVlakBezig is set for the whole pass, and finally resets it even after an
            // exception. Errors are logged by message only and swallowed.
            if (detailVlak == null || detailVlak.Parent != pgAdres) return;
            vkVlakBezig = true;
            try
            {
                try
                {
                    int marge = S(10);
                    int breedte = detailVlak.ClientSize.Width - 2 * marge;
                    // de vakken zijn zo breed als de tekst: links uitgelijnd (Mono knipt de eerste letter van een rechts uitgelijnde link af)
                    lnkBewerk.TextAlign = vkLnkNieuw.TextAlign = ContentAlignment.TopLeft;
                    int bewerkBreed = TextRenderer.MeasureText(lnkBewerk.Text, lnkBewerk.Font).Width + S(4);
                    // The edit link is right-aligned within the margins. The new-address link goes
                    // S(14) to its left, or at the right edge when the edit link is hidden, and
                    // label11 narrows to end S(8) before it, with a minimum of S(80).
                    lnkBewerk.SetBounds(marge + breedte - bewerkBreed, lnkBewerk.Top, bewerkBreed, lnkBewerk.Height);
                    int nieuwRechts = lnkBewerk.Visible ? lnkBewerk.Left - S(14) : marge + breedte;
                    int nieuwBreed = TextRenderer.MeasureText(vkLnkNieuw.Text, vkLnkNieuw.Font).Width + S(4);
                    vkLnkNieuw.SetBounds(nieuwRechts - nieuwBreed, lnkBewerk.Top, nieuwBreed, lnkBewerk.Height);
                    label11.Width = Math.Max(S(80), vkLnkNieuw.Left - label11.Left - S(8));

                    // Rows below the address line are stacked with a running y, and hidden
                    // controls take no space.
                    int y = lblAdresRegel.Bottom + S(4);
                    if (chkPortaal != null && chkPortaal.Visible) { chkPortaal.SetBounds(marge, y, breedte, S(24)); y += S(24); }
                    if (lnkPortaal != null && lnkPortaal.Visible)
                    {
                        // The portal link is indented by S(18), and its height is the word-wrapped
                        // text height at the indented width plus S(2).
                        int h = TextRenderer.MeasureText(lnkPortaal.Text, lnkPortaal.Font, new Size(breedte - S(18), 0), TextFormatFlags.WordBreak).Height + S(2);
                        lnkPortaal.SetBounds(marge + S(18), y, breedte - S(18), h);
                        y += h + S(2);
                    }
                    if (tbpswd.Visible)
                    {
                        // The password box leaves S(34) on the right, where the S(26)-square eye
                        // picture is right-aligned.
                        tbpswd.SetBounds(marge, y, breedte - S(34), S(26));
                        pbeye.SetBounds(marge + breedte - S(26), y, S(26), S(26));
                        y += S(30);
                    }
                    if (chkPswd.Visible) { chkPswd.SetBounds(marge, y, breedte - S(10), S(22)); y += S(24); }

                    y += S(6);
                    foreach (Control[] rij in new[] { new Control[] { lblCc, tbCc, btnCcKies }, new Control[] { lblBcc, tbBcc, btnBccKies } })
                    {
                        // naLabel keeps each label's vertical offset from its text box, so the Cc
                        // and Bcc rows move as units, each S(28) tall.
                        int naLabel = rij[0].Top - rij[1].Top;
                        rij[1].Top = y; rij[2].Top = y; rij[0].Top = y + naLabel;
                        y += S(28);
                    }
                    int bredeKnop = TextRenderer.MeasureText(button2.Text, button2.Font).Width + S(12);
                    button2.TextAlign = ContentAlignment.MiddleLeft;
                    button2.SetBounds(S(6), y, bredeKnop, S(24));
                    // The panel's height ends S(6) below button2, so it grows and shrinks with the
                    // visible rows, and vkConfirm follows it.
                    detailVlak.Height = button2.Bottom + S(6);
                }
                catch (Exception ex) { Wachtwoordportaal.Log("verkenner adresvlak: " + ex.Message); }
            }
            finally { vkVlakBezig = false; }
        }

        /// <summary>
        /// Concatenates the search text, grouping, address details, labels, set summaries, status
        /// link text and two flags into one string, so equal inputs give equal strings.
        /// </summary>
        private string VkMaakHandtekening()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(vkZoek.Text).Append('|').Append(vkGroep).Append('|');
            foreach (object item in emaillst.Items)
            {
                string training = Get_Profile_data(item.ToString());
                Wachtwoordportaal.AdresGegevens g = Wachtwoordportaal.Gegevens(training);
                // Appending ";;;;;" guarantees at least six fields, so regels[2] and regels[4]
                // exist. For example, "a" becomes "a;;;;;", which splits to "a" followed by five
                // empty strings.
                string[] regels = (training + ";;;;;").Split(';');
                sb.Append(item).Append(';').Append(g.Naam).Append(';').Append(g.Bedrijf).Append(';')
                  .Append(g.Laag).Append(';').Append(g.Afdeling).Append(';').Append(Wachtwoordportaal.IsPortaal(training))
                  .Append(';').Append(regels[4])
                  .Append(';').Append(regels[2].Length > 0)
                  .Append('\n');
            }
            foreach (object item in lblabels.Items) sb.Append(item).Append('\n');
            if (cbHset != null)
            {
                // The store is read once and reused for every set's summary.
                Tekenopslag op = Tekenopslag.UitRegister();
                foreach (object item in cbHset.Items)
                    sb.Append(item).Append(':')
                      .Append(Handtekeningsets.Samenvatting(Handtekeningsets.Oplossen(item.ToString(), null), op))
                      .Append('\n');
            }
            if (lnkTekenStand != null) sb.Append(lnkTekenStand.Text);
            sb.Append(ConfirmZichtbaar());
            sb.Append(Wachtwoordportaal.Beschikbaar());
            return sb.ToString();
        }

        private bool ConfirmZichtbaar() { return FB.ConfirmKnopZichtbaar(); }

        private List<IGrouping<string, Tuple<string, Wachtwoordportaal.AdresGegevens, string>>> VkAdresGroepen(
            List<Tuple<string, Wachtwoordportaal.AdresGegevens, string>> adressen)
        {
            // Sorts the caller's list in place by display name, then by VkRegelSub, then by
            // address ignoring case, so the order is fully determined.
            adressen.Sort((a, b) =>
            {
                int r = string.Compare(Naam(a.Item1, a.Item2), Naam(b.Item1, b.Item2), StringComparison.CurrentCultureIgnoreCase);
                if (r == 0) r = string.Compare(VkRegelSub(a.Item1, a.Item2, true), VkRegelSub(b.Item1, b.Item2, true), StringComparison.CurrentCultureIgnoreCase);
                return r != 0 ? r : string.Compare(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase);
            });
            // GroupBy keeps the sorted order inside each group, and the groups are then ordered by
            // key. With "geen", every entry falls in one group with key "".
            return adressen.GroupBy(a => vkGroep == "geen" ? "" : VkGroepVan(a.Item2)).OrderBy(gr => gr.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private static string VkRegelSub(string adres, Wachtwoordportaal.AdresGegevens g, bool toonBedrijf)
        {
            // Returns the company only when name and company are both present and differ. For Naam
            // "A" and Bedrijf "B" it returns "B". When both are "A" it returns the address, and
            // when both are empty it returns "".
            if (g.Naam.Length > 0 && toonBedrijf && g.Bedrijf.Length > 0 && !string.Equals(g.Naam, g.Bedrijf, StringComparison.CurrentCultureIgnoreCase))
                return g.Bedrijf;
            return g.Naam.Length > 0 || g.Bedrijf.Length > 0 ? adres : "";
        }

        private string VkGroepVan(Wachtwoordportaal.AdresGegevens g)
        {
            // An "afdeling" entry with no department falls through to the "Alleen ik" text, as
            // does any unknown layer value.
            if (vkGroep == "laag")
                return g.Laag == "organisatie" ? Tekst("SR_ADRES_ORGANISATIE", "Hele organisatie")
                     : (g.Laag == "afdeling" && g.Afdeling.Length > 0) ? g.Afdeling
                     : Tekst("SR_ADRES_ALLEEN_IK", "Alleen ik");
            return g.Bedrijf.Length > 0 ? g.Bedrijf : Tekst("SR_VK_ZONDER_BEDRIJF", "Zonder bedrijf");
        }

        /// <summary>
        /// Builds the same tuples and sort as the display, so it selects the entry that is shown
        /// first.
        /// </summary>
        private void VkKiesBovensteAdres()
        {
            List<Tuple<string, Wachtwoordportaal.AdresGegevens, string>> lijst = new List<Tuple<string, Wachtwoordportaal.AdresGegevens, string>>();
            foreach (object item in emaillst.Items)
            {
                string training = Get_Profile_data(item.ToString());
                lijst.Add(Tuple.Create(item.ToString(), Wachtwoordportaal.Gegevens(training), training));
            }
            List<IGrouping<string, Tuple<string, Wachtwoordportaal.AdresGegevens, string>>> groepen = VkAdresGroepen(lijst);
            if (groepen.Count == 0) return;
            int index = emaillst.FindStringExact(groepen[0].First().Item1);
            // The index is assigned only when the entry is found and differs from the current
            // selection. An empty list returns earlier.
            if (index >= 0 && index != emaillst.SelectedIndex) emaillst.SelectedIndex = index;
        }

        private static bool Past(string zoek, params string[] teksten)
        {
            // An empty search matches everything, and null texts count as "". zoek itself is not
            // lower-cased here, so callers must pass it lower-case.
            if (zoek.Length == 0) return true;
            foreach (string t in teksten) if ((t ?? "").ToLowerInvariant().Contains(zoek)) return true;
            return false;
        }

        private TreeNode VkNode(TreeNodeCollection waar, Vk soort, string sleutel, string tekst,
            string sub = "", string meta = "")
        {
            // Name is set to the key so the node can be found by key. Tag carries the node kind
            // and texts, and the node is appended to the end of the given collection.
            TreeNode nd = new TreeNode(tekst)
            {
                Name = sleutel,
                Tag = new VkKnoop { Soort = soort, Sleutel = sleutel, Tekst = tekst, Sub = sub, Meta = meta }
            };
            waar.Add(nd);
            return nd;
        }
    }
}
