using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;

using System.IO;


using Microsoft.Win32;
using System.Diagnostics;

using System.Security.Cryptography;


using ObneVio;

namespace RalviTra
{
    public partial class Form1 : Form
    {
        #region Verkenner

        private static readonly Color KleurVorm = Color.FromArgb(246, 246, 248);
        private static readonly Color KleurVlak = Color.White;
        private static readonly Color KleurRand = Color.FromArgb(205, 205, 210);
        private static readonly Color KleurTekst = Color.FromArgb(40, 40, 45);
        private static readonly Color KleurZacht = Color.FromArgb(115, 115, 125);
        private static readonly Color KleurAccent = Color.FromArgb(90, 84, 200);
        private static readonly Color KleurAccentLicht = Color.FromArgb(238, 237, 248);
        private static readonly Color KleurGroen = Color.FromArgb(0, 140, 90);
        private static readonly Color KleurOranje = Color.FromArgb(176, 96, 0);

        // ==================================================================================
        // VkTekenKnoop - een rij van de boom, in plaats van de kale standaardtekening.
        //
        // Per tak staat wat het is; alleen wat u hebt gekozen krijgt de accentkleur,
        // de rest is tekst.

        // Een ingeklapte tak toont rechts wat erin gekozen is.
        void VkTekenKnoop(object sender, DrawTreeNodeEventArgs e)
        {
            // Rows with no visible area are skipped.
            if (e.Bounds.IsEmpty || e.Bounds.Height <= 0) return;
            VkKnoop k = e.Node.Tag as VkKnoop;
            if (k == null)
            {
                // Nodes without a VkKnoop fall back to the standard drawing.
                e.DrawDefault = true;
                return;
            }

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The row spans the full client width from x = 0 rather than the node bounds, so the
            // background and highlight cover indent and side text as well.
            Rectangle rij = new Rectangle(0, e.Bounds.Y, boom.ClientSize.Width, e.Bounds.Height);
            bool geselect = e.Node == boom.SelectedNode;

            using (SolidBrush achtergrond = new SolidBrush(geselect ? KleurAccentLicht : boom.BackColor))
                g.FillRectangle(achtergrond, rij);

            // Het streepje markeert het gekozen knooppunt; met focus wordt er ook
            // een kader om de rij getekend.
            if (geselect)
            {
                using (SolidBrush streep = new SolidBrush(KleurAccent))
                    g.FillRectangle(streep, 0, rij.Y + S(4), S(3), rij.Height - S(8));
                // The focus frame is drawn only while the tree has the keyboard focus, so the mark
                // stays visible without it.
                if (boom.Focused)
                    ControlPaint.DrawFocusRectangle(g, new Rectangle(rij.X + S(4), rij.Y + 1, rij.Width - S(6), rij.Height - 2),
                        KleurAccent, KleurAccentLicht);
            }

            // The indent formula S(8) + Level * S(16) is repeated in VkKlik to find the triangle,
            // so both must change together. At level 2 with S unscaled, the triangle column starts
            // at 8 + 32 = 40.
            int x = S(8) + e.Node.Level * S(16);
            int midden = rij.Y + rij.Height / 2;

            // driehoekje
            if (e.Node.Nodes.Count > 0)
            {
                using (Pen punt = new Pen(KleurZacht, Math.Max(1.2f, S(3) / 2f)))
                {
                    int cx = x + S(6), h = S(4);
                    if (e.Node.IsExpanded)
                        g.DrawLines(punt, new Point[] { new Point(cx - h, midden - h / 2), new Point(cx, midden + h / 2), new Point(cx + h, midden - h / 2) });
                    else
                        g.DrawLines(punt, new Point[] { new Point(cx - h / 2, midden - h), new Point(cx + h / 2, midden), new Point(cx - h / 2, midden + h) });
                }
            }
            // Text always starts past the triangle column, so leaves line up with branches at the
            // same level.
            x += S(18);

            bool gekozen = IsGekozen(k);

            // vinkje voor een kiesbaar onderdeel
            if (Kiesbaar(k))
            {
                Rectangle vak = new Rectangle(x, midden - S(7), S(14), S(14));
                if (gekozen)
                {
                    using (SolidBrush ingevuld = new SolidBrush(KleurAccent))
                        g.FillEllipse(ingevuld, vak);
                    using (Pen teken = new Pen(Color.White, Math.Max(1.5f, S(2) * 0.9f)))
                        g.DrawLines(teken, new Point[] { new Point(vak.X + S(3), midden), new Point(vak.X + S(6), midden + S(3)), new Point(vak.X + S(11), midden - S(3)) });
                }
                else
                {
                    using (Pen rand = new Pen(KleurRand, Math.Max(1.2f, S(3) / 2f)))
                        g.DrawEllipse(rand, vak);
                }
                // Only selectable items reserve space for the round check mark.
                x += S(22);
            }

            // Rechts staat de bijtekst en eventueel het slotje.
            Color kleurStuk = KleurZacht;
            string stuk = VkMeta(e.Node, k, ref kleurStuk);
            int rechts = rij.Right - S(10);
            if (stuk.Length > 0)
            {
                // Accent colour from VkMeta means a chosen value, which is also drawn bold.
                Font f = kleurStuk == KleurAccent ? vkVet : vkKlein;
                int breedte = TextRenderer.MeasureText(g, stuk, f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + S(2);
                // The side text may take at most 55% of the space right of the text start. With a
                // row 400 wide and x at 60, that is (400 - 60) * 55 / 100 = 187, and longer text
                // ends in an ellipsis.
                int biedWeg = Math.Min(breedte, (rij.Width - x) * 55 / 100);
                TextRenderer.DrawText(g, stuk, f, new Rectangle(rechts - biedWeg, rij.Y, biedWeg, rij.Height), kleurStuk,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // rechts moves left past the side text plus an 8-unit gap, so the lock and the
                // main text are laid out from what remains.
                rechts -= biedWeg + S(8);
            }
            // An open lock is drawn orange with a raised shackle; a closed one uses the soft
            // colour.
            if (k.Slot || k.Open)
            {
                TekenSlot(g, rechts - S(10), midden, k.Open);
                rechts -= S(18);
            }

            // de tekst zelf
            Font tf = gekozen ? vkVet : (k.Soort == Vk.Adres || k.Soort == Vk.TakSet || k.Soort == Vk.TakHand || k.Soort == Vk.Confirm || k.Soort == Vk.Org) ? vkVet : boom.Font;
            Color tk = k.Soort == Vk.Toevoegen ? KleurAccent : (k.Soort == Vk.Leeg ? KleurZacht : KleurTekst);
            TextFormatFlags tvlag = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

            // Math.Max keeps the width from going negative when side text and lock fill the row. A
            // zero width draws nothing.
            int hoofd = Math.Min(TextRenderer.MeasureText(g, k.Tekst, tf, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width, Math.Max(0, rechts - x));
            TextRenderer.DrawText(g, k.Tekst, tf, new Rectangle(x, rij.Y, hoofd, rij.Height), tk, tvlag);
            // The grey subtext appears only when more than 40 units remain after the main text.
            if (k.Sub.Length > 0 && rechts - (x + hoofd) > S(40))
                TextRenderer.DrawText(g, k.Sub, vkKlein, new Rectangle(x + hoofd + S(4), rij.Y, rechts - x - hoofd - S(4), rij.Height), KleurZacht, tvlag);
        }

        string VkMeta(TreeNode n, VkKnoop k, ref Color kleur)
        {
            // Only a collapsed branch with children shows its chosen value. An expanded one shows
            // the choice in its own rows.
            bool dicht = n.Nodes.Count > 0 && !n.IsExpanded;
            switch (k.Soort)
            {
                case Vk.TakAdres:
                    if (dicht && emaillst.SelectedIndex >= 0) { kleur = KleurAccent; return emaillst.SelectedItem.ToString(); }
                    break;
                // For a group, k.Data must hold a List<string>. The address matches
                // case-insensitively, and the selected address shows only if it belongs to this
                // group.
                case Vk.Groep:
                    if (dicht && emaillst.SelectedIndex >= 0 && ((List<string>)k.Data).Any(a => string.Equals(a, emaillst.SelectedItem.ToString(), StringComparison.OrdinalIgnoreCase)))
                    { kleur = KleurAccent; return emaillst.SelectedItem.ToString(); }
                    break;
                case Vk.TakSet:
                    if (dicht && lblabels.SelectedIndex >= 0) { kleur = KleurAccent; return lblabels.SelectedItem.ToString(); }
                    break;
                case Vk.TakHand:
                    if (dicht)
                    {
                        string h = GekozenHandtekeningset();
                        if (h.Length > 0) { kleur = KleurAccent; return h; }
                        // A collapsed signature branch with nothing chosen shows this in the soft
                        // colour, since kleur is left unchanged.
                        return Tekst("SR_VK_GEEN", "Geen");
                    }
                    break;
                case Vk.Org:
                    // "!" in Meta is a marker, not display text. It is replaced by the translated
                    // warning in red.
                    if (k.Meta == "!") { kleur = Color.Firebrick; return Tekst("SR_VK_ACTIE", "actie nodig"); }   // de enige kleur behalve de keuze
                    break;
            }
            // An empty Meta draws nothing, because the caller skips empty text.
            return k.Meta;
        }

        void TekenSlot(Graphics g, int cx, int my, bool open = false)
        {
            using (Pen p = new Pen(open ? KleurOranje : KleurZacht, Math.Max(1.1f, S(3) / 2.5f)))
            {
                Rectangle body = new Rectangle(cx - S(5), my - S(1), S(10), S(7));
                g.DrawRectangle(p, body);
                if (open)
                    g.DrawArc(p, cx, my - S(9), S(6), S(9), 180, 180);   // beugel opgelicht
                else
                    g.DrawArc(p, cx - S(3), my - S(6), S(6), S(9), 180, 180);
            }
        }



        void VkKlik(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Remembered so that VkMenuOpent builds the menu for the clicked row even if
                // selection events change SelectedNode.
                vkRechtsKlik = e.Node;
                if (boom.SelectedNode != e.Node) boom.SelectedNode = e.Node;
                return;   // het menu opent vlak hierna via MouseUp/ContextMenuStrip
            }
            // The flag is read and cleared on every left or middle click, so it affects one click
            // only.
            bool netAangewezen = vkNetAangewezen;
            vkNetAangewezen = false;
            if (e.Button != MouseButtons.Left || e.Node.Nodes.Count == 0) return;
            // Same indent as in VkTekenKnoop. && binds tighter than ||, so any left click toggles
            // unless vkNetAangewezen was set. Only then does a click away from the triangle, from
            // 4 px left of it to 18 px right, just expand.
            int driehoekje = S(8) + e.Node.Level * S(16);
            // Een klik op of vlak naast het driehoekje klapt open of dicht; elders op de rij alleen open.
            if (e.X >= driehoekje - S(4) && e.X <= driehoekje + S(18) || !netAangewezen)
                e.Node.Toggle();
            else
                e.Node.Expand();
        }

        void VkToets(object sender, KeyEventArgs e)
        {
            TreeNode n = boom.SelectedNode;
            VkKnoop k = n == null ? null : (VkKnoop)n.Tag;
            if (e.KeyCode == Keys.Return && n != null)
            {
                if (k.Soort == Vk.Toevoegen) VkVoegToe(vkZoek.Text.Trim().ToLowerInvariant());
                else if (n.Nodes.Count > 0) n.Toggle();
                // SuppressKeyPress keeps Enter from also reaching the tree as a character.
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.F2 && k != null && k.Soort == Vk.Adres)
            { AdresBewerken(); e.Handled = true; }
            else if (e.KeyCode == Keys.Delete && k != null && k.Soort == Vk.Adres)
            { button2_Click(button2, EventArgs.Empty); e.Handled = true; }
            else if (e.KeyCode == Keys.Insert)
            { VkNieuwAdres(); e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.C)
            {
                if (button7.Enabled) button7_Click(button7, EventArgs.Empty);
                // Ctrl+C is swallowed even when copying is disabled.
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.F)
            { vkZoek.Focus(); vkZoek.SelectAll(); e.Handled = e.SuppressKeyPress = true; }
        }

        void VkZoekToets(object sender, KeyEventArgs e)
        {
            string zoek = vkZoek.Text.Trim().ToLowerInvariant();
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = e.SuppressKeyPress = true;
                // Enter adds the search text only if it is a valid address not yet in the list.
                // Otherwise it jumps to the first selectable node in the order Alle returns.
                if (zoek.Length > 0 && EmailVerify(zoek) && emaillst.FindStringExact(zoek) < 0)
                    VkVoegToe(zoek);
                else
                {
                    TreeNode hit = Alle(boom.Nodes).FirstOrDefault(nd => Kiesbaar((VkKnoop)nd.Tag));
                    if (hit != null) boom.SelectedNode = hit;
                    boom.Focus();
                }
            }
            else if (e.KeyCode == Keys.Down) { boom.Focus(); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape) { vkZoek.Text = ""; e.Handled = e.SuppressKeyPress = true; }
        }

        // ==================================================================================
        // Rechtsklikmenu, per soort knoop opgebouwd; een leeg menu opent niet.

        void VkMenuOpent(object sender, CancelEventArgs e)
        {
            // A pending right-clicked node wins and is consumed. A menu opened later from the
            // keyboard therefore falls back to the selection.
            TreeNode n = vkRechtsKlik ?? boom.SelectedNode;
            vkRechtsKlik = null;
            // The menu is rebuilt on every opening from the node's current state.
            vkMenu.Items.Clear();
            if (n == null) { e.Cancel = true; return; }
            VkKnoop k = (VkKnoop)n.Tag;

            // The helper returns the item so callers can set Enabled or Checked on it.
            Func<string, string, Action, ToolStripMenuItem> item = (tekst, toets, actie) =>
            {
                ToolStripMenuItem m = new ToolStripMenuItem(tekst) { ShortcutKeyDisplayString = toets };
                m.Click += (s, a) => actie();
                vkMenu.Items.Add(m);
                return m;
            };

            switch (k.Soort)
            {
                case Vk.Adres:
                    item(Tekst("SR_VK_KOPIEER", "Label kopiëren"), "Ctrl+C", () => { if (button7.Enabled) button7_Click(button7, EventArgs.Empty); }).Enabled = button7.Enabled;
                    vkMenu.Items.Add(new ToolStripSeparator());
                    item(Tekst("SR_ADRES_BEWERKEN", "Bewerken..."), "F2", AdresBewerken);
                    item(button2.Text, "Del", () => button2_Click(button2, EventArgs.Empty));
                    break;
                case Vk.TakAdres:
                    item(Tekst("SR_VK_NIEUW", "Nieuw adres..."), "Ins", VkNieuwAdres);
                    vkMenu.Items.Add(new ToolStripSeparator());
                    // De huidige groepering staat aangevinkt.
                    foreach (Tuple<string, string> m in new[]{ Tuple.Create("bedrijf", Tekst("SR_VK_GROEP_BEDRIJF", "Bedrijf")), Tuple.Create("laag", Tekst("SR_ADRES_ZICHTBAAR", "Zichtbaar voor")), Tuple.Create("geen", Tekst("SR_VK_GROEP_GEEN", "Niet groeperen")) })
                    { string m_ = m.Item1; item(Tekst("SR_VK_GROEP_KOP","Groeperen op")+": "+m.Item2, "", () => ZetGroepering(m_)).Checked = vkGroep == m_; }
                    // The portal refresh is offered only when the portal is available and
                    // accepted.
                    if (Wachtwoordportaal.Beschikbaar() && Wachtwoordportaal.VwoAkkoord())
                    { vkMenu.Items.Add(new ToolStripSeparator()); item(Tekst("SR_VK_VERVERSEN","Verversen uit het portaal"), "", VernieuwUitPortaal); }
                    vkMenu.Items.Add(new ToolStripSeparator());
                    item(Tekst("SR_RES_VK_LINK","Reservekopie..."), "", ReservekopieTonen);
                    break;
                case Vk.Toevoegen:
                    item(string.Format(Tekst("SR_NIEUW_ADRES_KNOP", "{0} toevoegen..."), vkZoek.Text.Trim().ToLowerInvariant()), "Enter", () => VkVoegToe(vkZoek.Text.Trim().ToLowerInvariant()));
                    break;
                case Vk.Set:
                    item(button4.Text, "", () => button4_Click_1(button4, EventArgs.Empty));
                    item(Tekst("SR_VK_BRIEF_OPENEN", "Briefpapier openen..."), "", SetsBeheren);
                    break;
                case Vk.TakSet:
                    item(button6.Text, "", SetsBeheren);
                    break;
                case Vk.TakHand: case Vk.TakVast: case Vk.HsetGeen: case Vk.Hset:
                case Vk.TakAuto: case Vk.Regels: case Vk.Regel: case Vk.Tags: case Vk.Tag:
                    item(btnSignSets.Text, "", HandtekeningenBeheren);
                    break;
                case Vk.Confirm:
                    item(Tekst("SR_VK_CONFIRM_OPENEN", "Bevestigingen openen..."), "", () => { if (btnConfirm != null) btnConfirm.PerformClick(); });
                    break;
            }

            if (n.Nodes.Count > 0)
            {
                if (vkMenu.Items.Count > 0) vkMenu.Items.Add(new ToolStripSeparator());
                // The label reflects the expanded state at the moment the menu opens.
                item(n.IsExpanded ? Tekst("SR_VK_INKLAPPEN", "Inklappen") : Tekst("SR_VK_UITKLAPPEN", "Uitklappen"), "Enter", () => n.Toggle());
                item(Tekst("SR_VK_ALLES_UIT", "Alles uitklappen"), "", () => n.ExpandAll());
            }

            e.Cancel = vkMenu.Items.Count == 0;
        }

        void ZetGroepering(string mode)
        {
            if (vkGroep == mode) return;
            // vkGroep is set before the radio buttons change, so a handler that calls back here
            // returns at the check above.
            vkGroep = mode;
            // The choice is stored so the grouping survives a restart.
            ObneVio.FB.winivar("SendReady", "VerkennerGroep", mode);
            foreach (Control c in vkGroepKeus.Controls) { RadioButton rb = c as RadioButton; if (rb != null && rb.Checked != ((string)rb.Tag==mode)) rb.Checked = (string)rb.Tag == mode; }
            // Bij het wisselen blijft de groep van het gekozen adres open.
            if (emaillst.SelectedIndex >= 0)
            {
                Wachtwoordportaal.AdresGegevens wvg = Wachtwoordportaal.Gegevens(Get_Profile_data(emaillst.SelectedItem.ToString()));
                vkOpen.Add("adr/g/" + VkGroepVan(wvg));
            }
            // The rebuild comes after vkOpen is updated, so the group opens in the new tree.
            VkHerbouw();
        }

        void VkNieuwAdres()
        {
            string zoek = vkZoek.Text.Trim().ToLowerInvariant();
            // The dialog is prefilled only when the search text is already a valid address.
            using (AdresForm dlg = new AdresForm(EmailVerify(zoek) ? zoek : "", null, e => emaillst.FindStringExact(e) >= 0, EmailVerify))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (dlg.Bestond)
                {
                    vkZoek.Text = "";   // het adres staat al ergens in de boom
                    TreeNode bestaat = Zoek("adr/i/" + dlg.Email);
                    if (bestaat != null) { boom.SelectedNode = bestaat; bestaat.EnsureVisible(); boom.Focus(); }
                    ChangeSavedTonen(string.Format(Tekst("SR_ADRES_STOND_AL", "{0} stond al in uw lijst."), dlg.Email));
                    return;
                }
                // De keuze uit het adresvenster gaat mee naar het toevoegen.
                vkKeuzeVooraf = dlg.Keuze;
                VkVoegToe(dlg.Email);
                vkKeuzeVooraf = null;
            }
        }

        void VkVoegToe(string adres)
        {
            // An empty address is ignored.
            if (adres.Length == 0) return;
            // Het echte toevoegen staat op button1; uiBezig houdt de reacties op het
            // invoerveld stil terwijl het adres daarin gezet wordt.
            uiBezig = true;
            inpemail.Text = adres;
            uiBezig = false;
            button1_Click(button1, EventArgs.Empty);
            // Success is judged by whether button1 actually put the address in the list.
            if (emaillst.FindStringExact(adres) < 0) return;   // geweigerd; het zoekveld blijft staan
            vkZoek.Text = "";
            // The tree is rebuilt before Zoek so the new address node exists to select.
            VkHerbouw();
            TreeNode nieuw = Zoek("adr/i/" + adres);
            if (nieuw != null) { boom.SelectedNode = nieuw; nieuw.EnsureVisible(); }
            boom.Focus();
        }

        void SetsBeheren()
        {
            StartHulpProgramma("RensaRio.exe", "Evriza_Setup.exe");
            // The lists are reloaded after the helper call and before the tree is rebuilt from
            // them.
            VulSetLijst(lblabels);
            VernieuwSetLijst();
            VkHerbouw();
        }

        void HandtekeningenBeheren()
        {
            StartHulpProgramma("BeldeTix.exe", "");
            VulHandtekeningsets(null);
            VkHerbouw();
        }

        void MaakKnopNaarVerkenner()
        {
            btnNaarVerkenner = new Button { Text = Tekst("SR_VK_NAAR_VERKENNER", "Verkennerindeling") };
            StijlKnop(btnNaarVerkenner, false);
            btnNaarVerkenner.Click += (s, e) => { ObneVio.FB.winivar("SendReady", "Indeling", "verkenner"); Herstart(); };
            Controls.Add(btnNaarVerkenner);
            btnNaarVerkenner.BringToFront();
            IndelenVenster();
        }

        // Start het programma opnieuw met /wissel en sluit dit venster.
        void Herstart()
        {
            try { System.Diagnostics.Process.Start(Application.ExecutablePath, "/wissel"); } catch (Exception) { return; }
            // The window closes only when the new process started. On failure it stays open.
            Close();
        }

        #endregion
        /// <summary>
        /// The trailing separator lets file names be appended by plain concatenation, as localprofs
        /// does.
        /// </summary>
        public static string localdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza") + Path.DirectorySeparatorChar;
        public static string basedir = AppDomain.CurrentDomain.BaseDirectory;
        public static List<string> alldata = new List<string>();

        public static bool allready_closed = false;
        public static string localprofs = localdir + "Evriza_Profiles.txt";
        public static string sample_profile_line = "Sample@EmailAdress.com;Label;Readeble_password;MD5_password; active; useDir;Directory;future use;fields";
        public static string act_email = "";
        public static string act_label = "";
        void dl()
        {
            // The background start is used when the portal is ready; otherwise only the link is
            // updated.
            if (PortaalKlaarVoorGebruik())
                PortaalStartAchtergrond();
            else
                WerkVwoLinkBij();
        }

        // Het portaalwerk op de achtergrond; de uitkomst gaat terug naar de grafische thread.
        void dm()
        {
            string stand = null, m = "";
            int n = 0;
            try
            {
                // Zonder aangemelde sleutel eerst aanmelden; lukt dat niet en wacht de aanmelding
                // op goedkeuring, dan gaat het wachten verder op de grafische thread.
                if (!Wachtwoordportaal.SleutelAangemeld())
                {
                    string uitleg;
                    if (!Wachtwoordportaal.SleutelAanmelden("", out uitleg))
                    {
                        if (Wachtwoordportaal.WachtOpGoedkeuring)
                            try { if (!IsDisposed) BeginInvoke(new Action(WachtBijStart)); } catch (Exception) { }
                        // This return skips PortaalStartKlaar; WachtBijStart takes over the
                        // waiting.
                        return;
                    }
                }
                portaalSleutelAangemeld = true;
                // Na eerder contact wordt het ophalen willekeurig tot 10 s gespreid.
                if (Wachtwoordportaal.LaatsteContact().Length > 0) System.Threading.Thread.Sleep(new Random().Next(0, 10000));

                // De organisatiestand wordt gevraagd zolang er geen organisatie is of die nog niet gecontroleerd is.
                if (!Wachtwoordportaal.OrgAanwezig() || !orgGecontroleerd) stand = Wachtwoordportaal.OrgStand(out m);

                n = Wachtwoordportaal.OphalenAlsNodigAantal(0.25);
            }
            catch (Exception ex) { Wachtwoordportaal.Log("start op de achtergrond: " + ex.Message); }
            // This runs even after an exception, with stand still null when the state was not
            // asked. The try covers the form being disposed between the check and the call.
            try { if (!IsDisposed) BeginInvoke(new Action(() => PortaalStartKlaar(stand, m, n))); } catch (Exception) { }
        }

        // Een adres in een keuzelijst; de lijst toont Tekst.
        sealed class Keuzeadres
        {
            public string Adres;     // de te gebruiken locatie
            public string Tekst;     // wat u leest
            public string Zoek;      // wat het filterveld ziet: het adres en iemands naam
            /// <summary>
            /// ToString returns Tekst because list controls display an item's ToString.
            /// </summary>
            public override string ToString() { return Tekst; }
        }

        // Wat een knoop van de boom draagt.
        sealed class VkKnoop
        {
            public Vk Soort;
            public bool Slot;
            public bool Open;
            public object Data;
            /// <summary>
            /// The string fields default to "" because the drawing code reads their Length without
            /// a null check.
            /// </summary>
            public string Sleutel = "";
            public string Tekst = "";
            public string Sub = "";
            public string Meta = "";
        }
}

} // end of File
