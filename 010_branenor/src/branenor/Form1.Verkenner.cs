/*
 * Builds a tree explorer (boom) that mirrors the address list (emaillst), the stationery sets
 * (lblabels) and the signature sets (cbHset), and adds portal and confirmation entries, with a
 * detail page for whichever node is selected. VkHerbouw rebuilds the whole tree from those lists,
 * filtered by the search box, and keeps the selection, scroll position and expanded nodes.
 * WerkVerkennerBij compares a content signature so it can choose between queuing one rebuild and
 * just repainting and re-syncing. Node keys such as "adr/i/<address>", "set/i/<name>" and
 * "hs/vast/i/<name>" are used both to find nodes again through Zoek and to map tree nodes back to
 * list entries in VkKies and IsGekozen. VkToonPagina shows exactly one of three pages.
 */
using ObneVio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RalviTra
{
    public partial class Form1 : Form
    {
        /// <summary>Ververst de inhoud van de verkenner en houdt keuze, zoekterm en open takken aan.</summary>
        private void VkHerbouw()
        {
            // Clearing the pending flag first lets WerkVerkennerBij queue a new rebuild for
            // changes that arrive after this one has started.
            vkGepland = false;
            if (boom == null)
                return;
            // This stores the signature of the content being shown, so WerkVerkennerBij can later
            // tell whether another rebuild is needed.
            vkHandtekening = VkMaakHandtekening();

            // The search term is trimmed and lowercased, and an empty string means there is no
            // filter. The Vk.Toevoegen page repeats the same normalization to show the term.
            string zoek = vkZoek.Text.Trim().ToLowerInvariant();
            // Selection and top node are kept by key, because Nodes.Clear below destroys the node
            // objects; they are found again with Zoek after the rebuild.
            string gekozen = boom.SelectedNode != null ? boom.SelectedNode.Name : null;
            string bovenste = boom.TopNode != null ? boom.TopNode.Name : null;

            // Wat voor het zoeken gekozen was blijft gekozen als je het opnieuw leegmaakt.
            if (zoek.Length > 0 && vkVorigeZoek.Length == 0)
                vkVoorZoeken = gekozen;
            else if (zoek.Length == 0 && vkVorigeZoek.Length > 0)
            {
                // When the search is cleared, the choice made before searching comes back only if
                // the current node is absent or cannot be chosen, such as a branch or group
                // header. If the user picked an address while searching, that pick is kept
                // instead.
                VkKnoop voor = boom.SelectedNode != null ? boom.SelectedNode.Tag as VkKnoop : null;
                if (vkVoorZoeken != null && (voor == null || !Kiesbaar(voor)))
                    gekozen = vkVoorZoeken;
                vkVoorZoeken = null;
            }
            // This is stored for the next call, so it can detect the moment a search starts or
            // ends.
            vkVorigeZoek = zoek;
            vkBezig = true;
            boom.BeginUpdate();
            try
            {
                boom.Nodes.Clear();
                // The address selected in the list is used only on the first build, to open the
                // group that contains it.
                string gekozenAdres = emaillst.SelectedIndex >= 0 ? emaillst.SelectedItem.ToString() : "";

                // De adressen, op het zoekwoord en gegroepeerd.
                List<Tuple<string, Wachtwoordportaal.AdresGegevens, string>> adressen = new List<Tuple<string, Wachtwoordportaal.AdresGegevens, string>>();
                // The counters run over every address, not just the ones that match, so the header
                // shows full totals while filtering.
                int aantal = 0, metWw = 0, viaPortaal = 0;
                foreach (object item in emaillst.Items)
                {
                    string adres = item.ToString();
                    string stand = Get_Profile_data(adres);
                    Wachtwoordportaal.AdresGegevens g = Wachtwoordportaal.Gegevens(stand);
                    aantal++;
                    // Appending five semicolons guarantees at least six fields, so m[2] and m[4]
                    // always exist: "" becomes six empty strings and counts as neither case.
                    // VkZetSlot applies the same rule and must stay in step with this one.
                    string[] m = (stand + ";;;;;").Split(';');
                    if (Wachtwoordportaal.IsPortaal(stand))
                        viaPortaal++;
                    else if (m[2].Length > 0 && m[4].StartsWith("0"))
                        metWw++;

                    if (Past(zoek, adres, g.Naam, g.Bedrijf))
                        adressen.Add(Tuple.Create(adres, g, stand));
                }
                // The header count is the unfiltered total; its Data array is read back as
                // stand[0..2] by VulInfo.
                TreeNode kopAdres = VkNode(boom.Nodes, Vk.TakAdres, "adr", Tekst("SR_VK_ADRESSEN", "E-mailadressen"), "", aantal.ToString());
                ((VkKnoop)kopAdres.Tag).Data = new int[] { aantal, metWw, viaPortaal };
                // An add node is offered only when the term is a valid address that is not already
                // in the list (FindStringExact returns -1).
                if (zoek.Length > 0 && EmailVerify(zoek) && emaillst.FindStringExact(zoek) < 0)
                {
                    VkNode(kopAdres.Nodes, Vk.Toevoegen, "adr/nieuw", string.Format(Tekst("SR_NIEUW_ADRES_KNOP", "{0} toevoegen..."), zoek), "", "");
                }
                var groepen = VkAdresGroepen(adressen);
                // If grouping is "geen", or there is at most one group, the addresses go straight
                // under the header with no group nodes.
                bool enkeleLijst = vkGroep == "geen" || groepen.Count <= 1;
                foreach (IGrouping<string, Tuple<string, Wachtwoordportaal.AdresGegevens, string>> groep in groepen)
                {
                    TreeNodeCollection plaats = kopAdres.Nodes;
                    if (!enkeleLijst)
                    {
                        // The group key becomes part of the node key. Data holds the group's
                        // addresses for the Vk.Groep page in VulInfo.
                        TreeNode kop = VkNode(kopAdres.Nodes, Vk.Groep, "adr/g/" + groep.Key, groep.Key, "", groep.Count().ToString());
                        ((VkKnoop)kop.Tag).Data = groep.Select(a => a.Item1).ToList();
                        plaats = kop.Nodes;
                        // Only on the first build is the group holding the selected address added
                        // to vkOpen; later builds keep whatever is already in vkOpen.
                        if (vkEersteKeer && groep.Any(a => string.Equals(a.Item1, gekozenAdres, StringComparison.OrdinalIgnoreCase)))
                            vkOpen.Add(kop.Name);
                    }
                    foreach (Tuple<string, Wachtwoordportaal.AdresGegevens, string> a in groep)
                    {
                        // The last flag passed to VkRegelSub is false only when addresses sit
                        // under real group nodes while grouping by "bedrijf".
                        TreeNode n = VkNode(plaats, Vk.Adres, "adr/i/" + a.Item1, Naam(a.Item1, a.Item2), VkRegelSub(a.Item1, a.Item2, enkeleLijst || vkGroep != "bedrijf"), "");
                        // The raw profile string goes to VkZetSlot, which sets the lock state and
                        // tooltip.
                        VkZetSlot(n, a.Item3);
                    }
                }
                // While searching, an empty header gets a "nothing found" node. This happens only
                // when there is neither an add node nor any matching address.
                if (zoek.Length > 0 && kopAdres.Nodes.Count == 0)
                    VkNode(kopAdres.Nodes, Vk.Leeg, "adr/leeg", Tekst("SR_VK_LEEG", "Niets gevonden"), "", "");

                // De briefpapiersets, ook op het zoekwoord.
                List<string> gezochteSets = lblabels.Items.Cast<object>().Select(o => o.ToString()).Where(s => Past(zoek, s)).ToList();
                // During a search the set branch appears only if some set matches. Its count still
                // shows every set.
                if (zoek.Length == 0 || gezochteSets.Count > 0)
                {
                    // The house default set is compared without regard to case, so that set gets
                    // the "huisstijl" subline.
                    string huisstandaard = FB.linivar("Overlay_DB", "Standaard_set", "");
                    TreeNode tak = VkNode(boom.Nodes, Vk.TakSet, "set", Tekst("SR_SETSKOP", "Briefpapiersets"), "", lblabels.Items.Count.ToString());
                    foreach (string s in gezochteSets)
                        VkNode(tak.Nodes, Vk.Set, "set/i/" + s, s, string.Equals(s, huisstandaard, StringComparison.OrdinalIgnoreCase) ? Tekst("SR_VK_HUISSTIJL", "huisstijl") : "", "");
                }

                // De handtekeningsets, ook op het zoekwoord. De eerste keuze Geen
                // betekent dat de werkbalk of het lint beslist.
                List<string> hblijst = new List<string>();
                // Index 0 of cbHset is the "Geen" choice. It is skipped here and gets its own
                // fixed node, and only when no search is active.
                if (cbHset != null)
                    for (int i = 1; i < cbHset.Items.Count; i++)
                        hblijst.Add(cbHset.Items[i].ToString());
                List<string> hbgezocht = hblijst.Where(h => Past(zoek, h)).ToList();
                if (zoek.Length == 0 || hbgezocht.Count > 0)
                {
                    TreeNode tak = VkNode(boom.Nodes, Vk.TakHand, "hs", Tekst("SR_VK_HSETS", "Handtekeningsets"), "", hblijst.Count.ToString());
                    if (zoek.Length == 0)
                        VkNode(tak.Nodes, Vk.HsetGeen, "hs/vast/geen", Tekst("SR_VK_GEEN", "Geen"),
                            Tekst("SR_VK_GEEN_SUB", "werkbalk of lint beslist"), "");
                    // The register state is read once and reused for the summary of every
                    // signature set.
                    Tekenopslag registerStand = Tekenopslag.UitRegister();
                    foreach (string h in hbgezocht)
                    {
                        TreeNode n = VkNode(tak.Nodes, Vk.Hset, "hs/vast/i/" + h, h, "",
                            Handtekeningsets.Samenvatting(Handtekeningsets.Oplossen(h, null), registerStand));
                        ((VkKnoop)n.Tag).Data = h;
                    }
                }

                // Wachtwoordportaal en bevestigingen; alleen zonder zoekterm.
                if (zoek.Length == 0)
                {
                    if (Wachtwoordportaal.Beschikbaar())
                    {
                        // The portal node shows "!" while the PC is not linked or while addresses
                        // are still waiting on the organisation.
                        bool wacht = PortaalStand() != Wachtwoordportaal.PcStand.Gekoppeld || AdressenWachtOpOrg() > 0;
                        VkNode(boom.Nodes, Vk.Org, "org", Tekst("SR_VK_ORG", "Wachtwoordportaal"), "", wacht ? "!" : "");
                    }
                    if (ConfirmZichtbaar())
                        VkNode(boom.Nodes, Vk.Confirm, "conf", Tekst("SR_CONFIRM_KNOP", "Bevestigingen"), "", "");
                }
                // During a search every node with children is expanded so that all matches are
                // visible. Otherwise only nodes whose key is in vkOpen are expanded.
                foreach (TreeNode n in Alle(boom.Nodes))
                    if (n.Nodes.Count > 0 && (zoek.Length > 0 || vkOpen.Contains(n.Name)))
                        n.Expand();
                // Selection falls back in order: the node with the previous key, then the node for
                // the list's selected address, then the first top-level node.
                TreeNode terug = gekozen != null ? Zoek(gekozen) : null;
                if (terug == null) terug = VkGekozenNode() ?? (boom.Nodes.Count > 0 ? boom.Nodes[0] : null);
                boom.SelectedNode = terug;
                TreeNode weer = bovenste != null ? Zoek(bovenste) : null;
                // The old scroll position is restored only without a search, because the filtered
                // tree has a different layout.
                if (weer != null && zoek.Length == 0) boom.TopNode = weer;
                // EnsureVisible runs after the TopNode restore, so the selection stays on screen
                // even if the restored top would hide it.
                if (terug != null) terug.EnsureVisible();
            }
            finally
            {
                // The finally block ends the update and resets the flags even if a step throws.
                // vkEersteKeer is cleared after the first attempt either way.
                boom.EndUpdate();
                vkBezig = false;
                vkEersteKeer = false;
            }
            // With the tree complete, its selection is synced to the lists, the matching page is
            // shown and the bottom label is refreshed.
            VkVolgKeuze();
            VkToonPagina(boom.SelectedNode);
            VkLabelInfoBij();
        }

        /// <summary>Schuift de boom bovenaan.</summary>
        private void VkBovenaan()
        {
            if (boom == null || boom.Nodes.Count == 0) return;
            // After scrolling to the top, the selected node is brought back into view, so the
            // selection wins over the top position.
            boom.TopNode = boom.Nodes[0];
            if (boom.SelectedNode != null) boom.SelectedNode.EnsureVisible();
        }

        /// <summary>
        /// The display label falls back from name to company to the bare address. For example,
        /// empty name and company "Acme" gives "Acme".
        /// </summary>
        private static string Naam(string adres, Wachtwoordportaal.AdresGegevens g)
        {
            string n = g.Naam.Length > 0 ? g.Naam : g.Bedrijf;
            return n.Length > 0 ? n : adres;
        }
        private static string BestandNaam(string pad)
        {
            // Returns "" for null or empty input and whenever Path throws on the input. For
            // example, "C:\\a\\b.pdf" gives "b".
            try { return string.IsNullOrEmpty(pad) ? "" : Path.GetFileNameWithoutExtension(pad); } catch (Exception) { return ""; }
        }
        /// <summary>
        /// Walks the tree depth first and lazily, yielding each parent before its children.
        /// </summary>
        private static IEnumerable<TreeNode> Alle(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                yield return n;
                foreach (TreeNode k in Alle(n.Nodes)) yield return k;
            }
        }

        /// <summary>Zet het slotje bij een adres met een vast wachtwoord; adressen via het
        /// portaal krijgen er geen.</summary>
        private void VkZetSlot(TreeNode n, string regel)
        {
            VkKnoop k = n.Tag as VkKnoop;
            // Nodes without a VkKnoop tag are left as they are.
            if (k == null) return;

            bool portaal = Wachtwoordportaal.IsPortaal(regel);
            string[] m = (regel + ";;;;;").Split(';');
            // A lock needs: not a portal entry, a non-empty field 2, and field 4 starting with
            // "0". For example, "a;b;x;c;0" gives Slot. Open means neither portal nor lock, and a
            // portal entry gets an empty tooltip.
            k.Slot = !portaal && m[2].Length > 0 && m[4].StartsWith("0");
            k.Open = !portaal && !k.Slot;
            n.ToolTipText = k.Slot
                ? Tekst("SR_VK_VAST_WW_TIP", "Vast wachtwoord voor dit adres")
                : k.Open
                    ? Tekst("SR_VK_GEEN_WW_TIP", "Geen wachtwoord voor dit adres: de PDF krijgt alleen een wachtwoord als de briefpapierset er een heeft.")
                    : "";
        }

        /// <summary>Ververst het slotje bij één adres.</summary>
        private void VkSlotBij(string adres)
        {
            // Runs only while the explorer is shown. Exceptions are swallowed, so refreshing one
            // lock never interrupts the caller.
            if (!verkenner || string.IsNullOrEmpty(adres))
                return;
            try
            {
                TreeNode n = Zoek("adr/i/" + adres);
                if (n == null) return;
                VkZetSlot(n, Get_Profile_data(adres));
                // Repainting is enough here: only the lock of one node changed, not the tree
                // structure.
                boom.Invalidate();
                WerkTellingBij();
            }
            catch (Exception) { }
        }

        private TreeNode Zoek(string sleutel)
        {
            // Finds by node Name over the whole tree (searchAllChildren true), takes the first
            // hit, and returns null when nothing matches.
            TreeNode[] gevonden = boom.Nodes.Find(sleutel, true);
            return gevonden.Length > 0 ? gevonden[0] : null;
        }
        /// <summary>Het knooppunt dat bij wat nu gekozen is hoort, anders de eerste tak.</summary>
        private TreeNode VkGekozenNode()
        {
            // When the list has a selection and its node exists, that node is returned; otherwise
            // the first top-level node.
            if (emaillst.SelectedIndex >= 0)
            {
                TreeNode n = Zoek("adr/i/" + emaillst.SelectedItem?.ToString());
                if (n != null) return n;
            }
            return boom.Nodes.Count > 0 ? boom.Nodes[0] : null;
        }

        /// <summary>Werkt de verkenner bij wat in het venster kwam terwijl zij open stond.</summary>
        private void WerkVerkennerBij()
        {
            if (boom == null || !verkenner) return;
            VkLabelInfoBij();
            // A changed signature means the structure changed. One rebuild is queued through
            // BeginInvoke, vkGepland blocks a second queue, and IsHandleCreated is required
            // because BeginInvoke needs a window handle.
            if (VkMaakHandtekening() != vkHandtekening)
            {
                if (!vkGepland && IsHandleCreated)
                {
                    vkGepland = true;
                    BeginInvoke(new Action(VkHerbouw));
                }
            }
            else
            {
                boom.Invalidate();
                // Syncing is skipped while VkKies is pushing a tree choice into the lists, so the
                // change does not bounce back to the tree.
                if (!vkInKeuze)
                {
                    VkVolgKeuze();
                    VkToonPagina(boom.SelectedNode);
                }
            }
        }

        /// <summary>De tekst onder in het paneel: de hint, of anders de uitleg over vaste kopieën.</summary>
        private void VkLabelInfoBij()
        {
            if (hintEditor != null && lblKopieInfo != null)
            {
                // The hint replaces the copy explanation whenever the hint has text.
                bool kleurd = hintEditor.Text.Length > 0;
                hintEditor.Visible = kleurd;
                lblKopieInfo.Visible = !kleurd;
                // The text is replaced only when both CC and BCC are empty after normalizing;
                // otherwise the current text stays.
                if (tbCc != null && Labelkopie.Normaliseer(tbCc.Text).Length == 0 && Labelkopie.Normaliseer(tbBcc.Text).Length == 0)
                    lblKopieInfo.Text = Tekst("SR_VK_KOPIE_LEEG", "Vaste CC of BCC stel je in bij het adres.");
            }
        }

        /// <summary>Zet de keuze in de boom op het gekozen adres of de gekozen set.</summary>
        private void VkVolgKeuze()
        {
            TreeNode gekozen = boom.SelectedNode;
            if (gekozen == null) return;
            VkKnoop k = (VkKnoop)gekozen.Tag;
            TreeNode doel = null;
            // Only address and set nodes follow the lists. When the node no longer matches the
            // list selection, the target is that selection's node, or else the branch header.
            if (k.Soort == Vk.Adres && !IsGekozen(k))
                doel = (emaillst.SelectedIndex >= 0 ? Zoek("adr/i/" + emaillst.SelectedItem?.ToString()) : null) ?? Zoek("adr");
            else if (k.Soort == Vk.Set && !IsGekozen(k))
                doel = (lblabels.SelectedIndex >= 0 ? Zoek("set/i/" + lblabels.SelectedItem?.ToString()) : null) ?? Zoek("set");
            // Nothing changes when there is no target or the target is already selected, so no
            // needless reselect happens.
            if (doel == null || ReferenceEquals(doel, gekozen)) return;
            // vkBezig marks the selection change as made by code for the duration of the
            // assignment.
            vkBezig = true;
            try { boom.SelectedNode = doel; doel.EnsureVisible(); }
            finally { vkBezig = false; }
        }

        /// <summary>
        /// Pushes a tree choice into the matching list or combo box, the opposite direction from
        /// VkVolgKeuze.
        /// </summary>
        private void VkKies(TreeNode n)
        {
            if (n == null) return;
            VkKnoop k = (VkKnoop)n.Tag;
            vkInKeuze = true;
            try
            {
                switch (k.Soort)
                {
                    case Vk.Adres:
                        int i = emaillst.FindStringExact(k.Sleutel.Substring(6));
                        if (i >= 0 && emaillst.SelectedIndex != i) emaillst.SelectedIndex = i;
                        break;
                    case Vk.Set:
                        int j = lblabels.FindStringExact(k.Sleutel.Substring(6));
                        if (j >= 0 && lblabels.SelectedIndex != j) lblabels.SelectedIndex = j;
                        break;
                    case Vk.HsetGeen:
                        // Index 0 is the "Geen" entry; the index is set only when it differs.
                        if (cbHset != null && cbHset.SelectedIndex != 0) cbHset.SelectedIndex = 0;
                        break;
                    case Vk.Hset:
                        // Substring(10) strips "hs/vast/i/". The check h > 0 keeps a name lookup
                        // from ever choosing index 0, which belongs to "Geen".
                        int h = cbHset == null ? -1 : cbHset.Items.IndexOf(k.Sleutel.Substring(10));
                        if (h > 0 && cbHset.SelectedIndex != h) cbHset.SelectedIndex = h;
                        break;
                }
            }
            finally { vkInKeuze = false; }
            // The repaint and page update run after vkInKeuze is reset, using the node that was
            // clicked.
            boom.Invalidate();
            VkToonPagina(n);
        }

        private static bool Kiesbaar(VkKnoop k)
        {
            // These are the four node kinds that map to a choice in a list. Headers, groups and
            // the portal entries do not.
            return k.Soort == Vk.Adres || k.Soort == Vk.Set || k.Soort == Vk.Hset || k.Soort == Vk.HsetGeen;
        }

        private bool IsGekozen(VkKnoop k)
        {
            switch (k.Soort)
            {
                // Addresses compare without regard to case, while set names below compare
                // case-sensitively.
                case Vk.Adres: return emaillst.SelectedIndex >= 0 && string.Equals("adr/i/" + emaillst.SelectedItem?.ToString(), k.Sleutel, StringComparison.OrdinalIgnoreCase);
                case Vk.Set: return lblabels.SelectedIndex >= 0 && "set/i/" + lblabels.SelectedItem?.ToString() == k.Sleutel;
                case Vk.Hset: return "hs/vast/i/" + GekozenHandtekeningset() == k.Sleutel;
                // "Geen" counts as chosen when the chosen signature-set name is empty.
                case Vk.HsetGeen: return GekozenHandtekeningset().Length == 0;
            }
            return false;
        }

        private void VkToonPagina(TreeNode n)
        {
            if (pgInfo == null) return;
            VkKnoop k = n == null ? null : (VkKnoop)n.Tag;
            Panel kies = pgInfo;
            // The address or set page is used only when its list has a selection. Every other
            // case, including a null node, fills the info page.
            if (k != null && k.Soort == Vk.Adres && emaillst.SelectedIndex >= 0) kies = pgAdres;
            else if (k != null && k.Soort == Vk.Set && lblabels.SelectedIndex >= 0) kies = pgSet;
            else VulInfo(k);
            if (kies == pgSet)
            {
                string gekozenSet = lblabels.SelectedItem.ToString();
                vkSetKop.Text = gekozenSet;
                vkSetSub.Text = SetSamenvatting(gekozenSet);
                // The set has its own message when it is not the virtual default and its
                // UseTemplate option is "1"; otherwise the heading depends on HeeftLabelbericht.
                bool eigenBericht = !IsVirtueleStandaard(gekozenSet) && FB.linivar("Overlay_DB\\Set_Opt\\" + gekozenSet, "UseTemplate", "0") == "1";
                vkMailKop.Text = eigenBericht
                    ? Tekst("SR_VK_SET_MAILKOP", "E-mailbericht van deze set (zoals het in de mail komt)")
                    : (!IsVirtueleStandaard(gekozenSet) && HeeftLabelbericht(gekozenSet)
                        ? Tekst("SR_VK_SET_MAILKOP_LABEL", "E-mailbericht van deze set (komt in de mail bij een label met deze set)")
                        : Tekst("SR_VK_SET_MAILKOP_UIT", "E-mailbericht (deze set gebruikt geen eigen bericht; zo ziet het eruit als je het aanzet)"));
                // The preview file is looked up per set first; when it does not exist, a general
                // file whose name ends in ds.cur_land is used if that one exists.
                string berichtPad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza", "Email_user_" + gekozenSet + ".txt");
                if (!File.Exists(berichtPad))
                {
                    string persoon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza", "Email_user" + ds.cur_land + ".txt");
                    if (File.Exists(persoon)) berichtPad = persoon;
                }
                // Line feeds become Environment.NewLine for display.
                vkMailVb.Text = Mailsjabloon.Voorbeeld(berichtPad, 60).Replace("\n", Environment.NewLine);
            }
            // Bevestigingen van het gekozen adres.
            if (kies == pgAdres && Wachtwoordportaal.ConfirmAan())
            {
                // vkConfirm is one control shared between pgAdres and pgInfo. It is moved here,
                // and hidden when it stays on pgAdres but this page is not shown.
                vkConfirm.Parent = pgAdres;
                vkConfirm.Kop = Tekst("SR_CONFIRM_KNOP", "Bevestigingen");
                vkConfirm.ToonAdressen(new string[] { emaillst.SelectedItem.ToString() });
                // The confirmation block is visible only when it has entries for the selected
                // address.
                vkConfirm.Visible = vkConfirm.Aantal > 0;
            }
            else if (vkConfirm.Parent == pgAdres)
                vkConfirm.Visible = false;
            // The other two pages are hidden, and Visible is set on the chosen page only when it
            // is not already visible.
            foreach (Panel p in new Panel[] { pgAdres, pgSet, pgInfo })
                if (p != kies) p.Visible = false;
            if (!kies.Visible) kies.Visible = true;
            // Layout is redone after the page contents change.
            VkPaginaIndelen();
        }

        /// <summary>De knoppen rond het organisatiewachtwoord; false zodra er geen zijn.</summary>
        private bool VkPoortBalk(List<Control> extra)
        {
            Wachtwoordportaal.PcStand stand = PortaalStand();
            // A linked PC needs no portal bar, so nothing is added and the result is false.
            if (stand == Wachtwoordportaal.PcStand.Gekoppeld) return false;
            string org = EvrizaCloudLicense.Bedrijf();
            string ofNaam = org.Length > 0 ? org : Tekst("SR_ORG_UW_ORG", "uw organisatie");
            // In the Wacht state the waiting count comes from Wachtwoordportaal.WachtAdressen;
            // otherwise it comes from AdressenWachtOpOrg.
            int wacht = stand == Wachtwoordportaal.PcStand.Wacht ? Wachtwoordportaal.WachtAdressen : AdressenWachtOpOrg();
            if (stand == Wachtwoordportaal.PcStand.Wacht)
                vkPoortTekst.Text = wacht > 0
                    ? string.Format(Tekst("SR_POORT_WACHT_N", "Deze pc wacht op goedkeuring van de beheerder. Daarna komen hier {0} adressen van {1} binnen, met hun bevestigingen."), wacht, ofNaam)
                    : Tekst("SR_POORT_WACHT", "Deze pc wacht op goedkeuring van de beheerder. Tot dan komen de adressen en bevestigingen van de organisatie hier niet binnen.");
            else
                vkPoortTekst.Text = wacht > 0
                    ? string.Format(Tekst("SR_POORT_ORG_N", "{0} adressen van {1} wachten op het organisatiewachtwoord. Vul het in; dan komen ze op deze pc, met hun bevestigingen."), wacht, ofNaam)
                    : string.Format(Tekst("SR_POORT_ORG", "Vul het organisatiewachtwoord in; dan komen de adressen en bevestigingen van {0} op deze pc."), ofNaam);
            vkPoortKnop.Text = stand == Wachtwoordportaal.PcStand.Wacht
                ? Tekst("SR_WACHT_OPNIEUW", "Opnieuw controleren")
                : Tekst("SR_POORT_ORG_KNOP", "Organisatiewachtwoord invoeren...");
            // Both controls are appended to the caller's list, which VulInfo later adds to pgInfo.
            extra.Add(vkPoortTekst);
            extra.Add(vkPoortKnop);
            return true;
        }

        /// <summary>Herbouwt de verkenner en toont opnieuw de pagina van wat gekozen is.</summary>
        private void VkNaPoort()
        {
            try
            {
                // Skipped when the form is disposed. Any failure below is logged rather than
                // rethrown.
                if (boom == null || IsDisposed) return;
                VkHerbouw();
                if (boom.SelectedNode != null) VkToonPagina(boom.SelectedNode);
                VkPaginaIndelen();
            }
            catch (Exception ex) { Wachtwoordportaal.Log("verkenner na de poort: " + ex.Message); }
        }

        /// <summary>Vult het paginapaneel voor wat gekozen is.</summary>
        private void VulInfo(VkKnoop k)
        {
            // pgInfo is rebuilt from scratch each time: the three fixed labels first, then the
            // extra controls for this node kind. Shared controls therefore leave pgInfo until a
            // later page adds them back.
            pgInfo.SuspendLayout();
            pgInfo.Controls.Clear();
            pgInfo.Controls.AddRange(new Control[] { infoKop, infoSub, infoTekst });
            string kop = k == null ? "" : k.Tekst;
            string sub = "";
            string tekst = "";
            // Wat er bij het paneel hoort, met de knoppen ervoor.
            List<Control> nieuw = new List<Control>();
            switch (k == null ? Vk.Leeg : k.Soort)
            {
                case Vk.TakAdres:
                    // This is the int[3] set by VkHerbouw: total, with password, via portal.
                    int[] stand = (int[])k.Data;
                    sub = string.Format(Tekst("SR_VK_ADRESSEN_TELLING", "{0} adressen  ·  {1} met wachtwoord  ·  {2} via het portaal"), stand[0], stand[1], stand[2]);
                    tekst = Tekst("SR_VK_ADRESSEN_UITLEG", "Kies een adres in de boom. Een nieuw adres typ je in het zoekvak bovenin; Enter voegt het toe.");
                    // The result is ignored here; the portal bar simply appears only while the PC
                    // is not linked.
                    VkPoortBalk(nieuw);
                    nieuw.Add(vkGroepKeus);
                    nieuw.Add(vkKnopNieuw);
                    if (Wachtwoordportaal.Beschikbaar() && Wachtwoordportaal.VwoAkkoord()) nieuw.Add(vkKnopVernieuw);
                    // The reserve line is created lazily once, then refreshed on every visit.
                    if (vkLnkReserve == null) MaakReserveRegel();
                    WerkReserveRegelBij();
                    nieuw.Add(vkLnkReserve);
                    break;
                case Vk.Groep:
                    List<string> groepAdressen = (List<string>)k.Data;
                    sub = string.Format(Tekst("SR_VK_GROEP_TELLING", "{0} adres(sen)"), groepAdressen.Count);
                    // At most 40 addresses are listed. For example, 45 addresses give 40 lines and
                    // then "...".
                    tekst = string.Join(Environment.NewLine, groepAdressen.Take(40).ToArray()) + (groepAdressen.Count > 40 ? Environment.NewLine + "..." : "");
                    if (Wachtwoordportaal.ConfirmAan())
                    {
                        vkConfirm.Kop = Tekst("SR_CONFIRM_KNOP", "Bevestigingen");
                        vkConfirm.ToonAdressen(groepAdressen);
                        if (vkConfirm.Aantal > 0) nieuw.Add(vkConfirm);
                    }
                    break;
                case Vk.Toevoegen:
                    // The heading is the search term, normalized exactly as in VkHerbouw.
                    kop = vkZoek.Text.Trim().ToLowerInvariant();
                    tekst = Tekst("SR_VK_TOEVOEGEN_UITLEG", "Dit adres staat nog niet in de lijst. Toevoegen opent een klein venster voor naam en bedrijf.");
                    vkKnopToevoegen.Text = string.Format(Tekst("SR_NIEUW_ADRES_KNOP", "{0} toevoegen..."), kop);
                    nieuw.Add(vkKnopToevoegen);
                    break;
                case Vk.Leeg:
                    tekst = vkZoek.Text.Trim().Length > 0
                        ? Tekst("SR_VK_LEEG_UITLEG", "Geen adres of set gevonden. Typ een volledig e-mailadres om het toe te voegen.")
                        : "";
                    break;
                case Vk.TakSet:
                    tekst = Tekst("SR_VK_SETS_UITLEG", "Een set bepaalt het briefpapier en de e-mailtekst. Maken, hernoemen en weggooien doe je in Briefpapiersets; deze lijst ververst als je dat venster sluit.");
                    nieuw.Add(button6);
                    break;
                case Vk.TakHand:
                    tekst = Tekst("SR_VK_HSETS_UITLEG", "Een handtekeningset bepaalt welke vaste plekken, tekenregels en tags meedoen. Kies er één als vierde deel van het label, of Geen: dan beslist de werkbalk of het lint. Sets maken en aanvinken doe je in Handtekeningen.");
                    nieuw.Add(lnkTekenStand);
                    nieuw.Add(btnSignSets);
                    break;
                case Vk.HsetGeen:
                    tekst = Tekst("SR_VK_GEEN_UITLEG2", "Het label krijgt geen handtekeningset; de keuze in de werkbalk of het lint geldt. Kiest die ook niets, dan doen alleen de tags mee.");
                    nieuw.Add(btnSignSets);
                    break;
                case Vk.Hset:
                    string naam = (string)k.Data;
                    sub = k.Meta;
                    tekst = Handtekeningsets.IsAlleAan(naam)
                        ? Tekst("SR_VK_HSET_ALLES", "Alles aan: elke vaste plek, tekenregel en tag. Handig om te testen of een regel of tag werkt.")
                        : HsetInhoud(naam);
                    tekst = tekst + Environment.NewLine + Environment.NewLine + Tekst("SR_VK_HSET_UITLEG", "Deze set komt als vierde deel in het label en wint van de keuze in de werkbalk of het lint, zolang hij bestaat.");
                    nieuw.Add(btnSignSets);
                    break;
                case Vk.Confirm:
                    tekst = Tekst("SR_VK_CONFIRM_UITLEG", "Bevestigingen van ontvangers: wie heeft gereageerd en wat nog openstaat.");
                    // Confirmations are shown only once the PC is linked; until then the portal
                    // bar takes their place.
                    if (!VkPoortBalk(nieuw))
                    {
                        if (Wachtwoordportaal.ConfirmAan())
                        {
                            vkConfirm.Kop = "";
                            vkConfirm.ToonAdressen(null);
                            nieuw.Add(vkConfirm);
                            // With an empty heading and a null address list, the whole
                            // confirmation list is shown and then refreshed.
                            vkConfirm.Ververs();
                        }
                        else
                            nieuw.Add(vkKnopConfirm);
                    }
                    break;
                case Vk.Org:
                    tekst = Tekst("SR_VK_ORG_UITLEG", "Het wachtwoordportaal van uw licentie: de verwerkersovereenkomst, het organisatiewachtwoord en wie u in het portaal bent.");
                    // The reserve text depends on whether the linked reserve copy still uses an
                    // outdated organisation password.
                    if (Adresreserve.Gekoppeld())
                        tekst = tekst + Environment.NewLine + Environment.NewLine + (Adresreserve.KoppelingVerouderd()
                            ? Tekst("SR_RES_VEROUDERD", "Het organisatiewachtwoord is gewijzigd. Uw reservekopie gebruikt nog het oude wachtwoord: wie dat kent, kan hem openen.")
                            : Tekst("SR_RES_ORG_INFO", "Uw organisatiewachtwoord is ook het reservewachtwoord van uw adressen op deze pc."));
                    VkPoortBalk(nieuw);
                    foreach (Control c in new Control[] { lnkVwo, lnkOrg, lnkIk, chkAanvraag })
                        if (c != null) nieuw.Add(c);
                    nieuw.Add(lnkOrgUitleg);
                    break;
            }
            infoKop.Text = kop;
            infoSub.Text = sub;
            // Empty sub and body labels are hidden so they leave no gaps.
            infoSub.Visible = sub.Length > 0;
            infoTekst.Text = tekst;
            infoTekst.Visible = tekst.Length > 0;
            foreach (Control ctl in nieuw) pgInfo.Controls.Add(ctl);
            // The portal links and the checkbox are not forced visible; they keep their current
            // Visible value.
            foreach (Control c in nieuw)
                if (c != lnkVwo && c != lnkOrg && c != lnkIk && c != chkAanvraag)
                    c.Visible = true;
            // These two controls are refreshed only when they are on the page.
            if (nieuw.Contains(lnkVwo)) WerkVwoLinkBij();
            if (nieuw.Contains(lnkTekenStand)) WerkTekenStandBij();
            // Resuming layout applies all the control changes in one pass.
            pgInfo.ResumeLayout();
        }
    }
}
