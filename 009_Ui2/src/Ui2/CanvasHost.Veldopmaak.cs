/*
 * Handles form fields on the page canvas. It formats typed values by a field's format string,
 * closes the inline edit box, draws field highlights, tracks hover and tooltips, and offers a
 * field context menu. Text from the edit box passes through SluitVeldVak, which calls MaakOp.
 * MaakOp reads the input with LeesDatum or LeesGetal and writes it with NetDatum or a number
 * format. The result is stored only when it differs from the current value and filling is allowed.
 * VeldHover sets _veldHover, which VeldenTeken reads to outline the hovered field. Every document
 * change in this code is wrapped in MetBehoudVanScroll.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    internal partial class CanvasHost : Panel
    {
        /// <summary>
        /// Set by ToonVeldTip to the trimmed tooltip of the field under the mouse, or to an empty
        /// string when there is none.
        /// </summary>
        internal string VeldTipTekst { get; private set; }

        // Maakt tekst af volgens de opmaak uit het veldenboek. Een leeg getal wordt nul, want
        // een factuur zonder BTW bedoelt nul euro en niet "leeg".
        internal static bool MaakOp(string opmaak, string invoer, out string uit)
        {
            // Null input becomes an empty string. Blank input, or a missing format, returns true
            // with the text passed through untrimmed.
            uit = invoer ?? "";
            string t = uit.Trim();
            if (t.Length == 0 || string.IsNullOrEmpty(opmaak)) return true;
            if (opmaak.StartsWith("datum:"))
            {
                string acro = opmaak.Substring(6);
                // A lowercase m at the start of the format means month-first. Example: with
                // month-first, "4-3-2024" reads as April 3; with day-first it reads as 4 March.
                bool maandEerst = acro.TrimStart().StartsWith("m");
                DateTime d;
                if (!LeesDatum(t, maandEerst, out d)) return false;
                // The result is written in the current culture, so separators in the converted
                // format follow that culture's rules.
                uit = d.ToString(NetDatum(acro), System.Globalization.CultureInfo.CurrentCulture);
                return true;
            }
            if (opmaak.StartsWith("getal:"))
            {
                // Expected shape: getal:decimals:separator setting:symbol:before. The split is
                // limited to five parts, so everything after the fourth colon lands in d[4].
                string[] d = opmaak.Split(new[] { ':' }, 5);
                int dec, sep;
                // A malformed number format is not treated as an error: the method returns true
                // and keeps the text as typed.
                if (d.Length < 5 || !int.TryParse(d[1], out dec) || !int.TryParse(d[2], out sep)) return true;
                decimal g;
                if (!LeesGetal(t, sep, out g)) return false;
                var inv = (System.Globalization.NumberFormatInfo)System.Globalization.CultureInfo.InvariantCulture.NumberFormat.Clone();
                // Separator setting 0: point decimal, comma grouping. Setting 1: point decimal, no
                // grouping. Setting 2: comma decimal, point grouping. Setting 3 and up: comma
                // decimal, no grouping.
                inv.NumberDecimalSeparator = (sep >= 2) ? "," : ".";
                inv.NumberGroupSeparator = (sep == 2) ? "." : (sep == 0) ? "," : "";
                // Example: format "getal:2:2:€ :true" with input "1234,5". The value is read as
                // 1234.5, formatted N2 as "1.234,50", then prefixed to give "€ 1.234,50". A
                // negative decimal count is clamped to N0.
                string gr = g.ToString("N" + Math.Max(0, dec), inv);
                // d[4] equal to "true" puts the symbol text before the number; any other value
                // appends it.
                uit = d[4] == "true" ? d[3] + gr : gr + d[3];
                return true;
            }
            return true;
        }

        private static string NetDatum(string acro)
        {
            // Acrobat-datumnotaties wijken af van die van .NET: m en M omwisselen.
            var sb = new System.Text.StringBuilder();
            // Characters other than m and M are copied as they are.
            foreach (char c in acro)
                sb.Append(c == 'm' ? 'M' : c == 'M' ? 'm' : c);
            return sb.ToString();
        }

        private static bool LeesDatum(string tekst, bool maandEerst, out DateTime d)
        {
            var nl = System.Globalization.CultureInfo.GetCultureInfo("nl-NL");
            var us = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            string[] dagMaand = { "d-M-yyyy", "d/M/yyyy", "d.M.yyyy", "d-M-yy", "d/M/yy", "d.M.yy",
                "d M yyyy", "ddMMyyyy", "d MMMM yyyy", "d MMM yyyy", "d-MMM-yyyy", "yyyy-M-d" };
            string[] maandDag = { "M/d/yyyy", "M-d-yyyy", "M/d/yy", "MMMM d, yyyy", "MMM d, yyyy", "yyyy-M-d" };
            // Both lists are always tried; only which list comes first depends on maandEerst.
            string[] notaties = maandEerst
                ? maandDag.Concat(dagMaand).ToArray() : dagMaand.Concat(maandDag).ToArray();
            // The outer loop goes over cultures: current culture first, then nl-NL, then en-US.
            // TryParseExact tries the whole format list in each culture before moving on.
            foreach (var cultuur in new[] { System.Globalization.CultureInfo.CurrentCulture, nl, us })
                if (DateTime.TryParseExact(tekst, notaties, cultuur,
                        System.Globalization.DateTimeStyles.AllowWhiteSpaces, out d)) return true;
            // Lukt geen vaste notatie, dan vrij lezen in de cultuur die bij de volgorde past.
            return DateTime.TryParse(tekst, maandEerst ? us : nl,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out d);
        }

        private static bool LeesGetal(string tekst, int sep, out decimal g)
        {
            var ruw = new System.Text.StringBuilder();
            // Only digits, '.', ',' and '-' survive. Currency signs, spaces and letters are
            // dropped before the separator analysis.
            foreach (char c in tekst)
                if (char.IsDigit(c) || c == '.' || c == ',' || c == '-') ruw.Append(c);
            string t = ruw.ToString();
            int laatstePunt = t.LastIndexOf('.'), laatsteComma = t.LastIndexOf(',');
            char dec;
            // When both separators occur, the one that appears last is the decimal separator.
            // Example: "1.234,56" gives ','.
            if (laatstePunt >= 0 && laatsteComma >= 0)
                dec = laatstePunt > laatsteComma ? '.' : ',';
            else if (laatstePunt >= 0 || laatsteComma >= 0)
            {
                char tek = (laatstePunt >= 0) ? '.' : ',';
                int i = Math.Max(laatstePunt, laatsteComma);
                bool eenmalig = t.IndexOf(tek) == i;
                // Past het teken bij de instelling, dan is het decimaal; anders alleen als het
                // eenmalig voorkomt en er niet precies drie cijfers op volgen.
                bool duizend = t.Length - i - 1 == 3;
                dec = (tek == ',') == (sep >= 2) || (eenmalig && !duizend) ? tek : '\0';
            }
            else dec = '\0';
            var schoon = new System.Text.StringBuilder();
            foreach (char c in t)
                if (c == dec) schoon.Append('.');
                else if (char.IsDigit(c) || c == '-') schoon.Append(c);
            // Input without digits ends up as an empty or sign-only string. TryParse then fails,
            // and so does the formatting.
            return decimal.TryParse(schoon.ToString(),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out g);
        }
        // Sluit het invulvak; met toepassen wordt de tekst opgemaakt en in het veld gezet
        internal void SluitVeldVak(bool toepassen)
        {
            // Nothing to do when no edit box is open.
            if (_veldVak == null) return;
            var vak = _veldVak; var veld = _veldInBewerking;
            // Both fields are cleared before the box is removed and disposed. Any call to this
            // method arriving during that removal finds _veldVak null and returns.
            _veldVak = null; _veldInBewerking = null;
            // The text is read before Dispose, while the box still exists.
            string tekst = vak.Text;
            Controls.Remove(vak); vak.Dispose();
            // A field without a format skips this block, so its raw typed text is used.
            if (toepassen && veld != null && !string.IsNullOrEmpty(veld.Info.Opmaak))
            {
                string op;
                if (!MaakOp(veld.Info.Opmaak, tekst, out op))
                {
                    bool datum = veld.Info.Opmaak.StartsWith("datum:");
                    var vormL = FindForm();
                    if (vormL != null) Terugkoppeling.Toon(vormL,
                        Terugkoppeling.Soort.LetOp,
                        datum ? TekstFlyout.Vertaal("ui2_field_baddate", "Geen geldige datum")
                              : TekstFlyout.Vertaal("ui2_field_badnumber", "Geen geldig getal"),
                        string.Format(TekstFlyout.Vertaal("ui2_field_bad_text", "\"{0}\" is niet ingevuld; het veld verwacht {1}."),
                            tekst, datum ? veld.Info.Opmaak.Substring(6) : TekstFlyout.Vertaal("ui2_field_number", "een getal")));
                    // On invalid input a notice is shown and the field keeps its old value.
                    toepassen = false;          // waarde wordt niet overschreven
                }
                else tekst = op;
            }
            // Writing is skipped when the text equals the stored value, which avoids a needless
            // document change.
            if (toepassen && veld != null && tekst != veld.Info.Waarde && InvullenToegestaan(veld))
                MetBehoudVanScroll(() => _doc.VulVeldIn(veld.Sleutel, tekst));
            // Focus goes back to the overlay on every path once a box was open, including cancel
            // and invalid input.
            _overlay.Focus();
        }

        // Een veld van het formulier wordt een verplaatsbaar object.
        private void NeemVeldOver(DocumentController.VeldTreffer veld)
        {
            // Any open edit box is closed and applied first, so typed text is not lost when the
            // field becomes an object.
            SluitVeldVak(toepassen: true);
            if (!BewerkenToegestaan()) return;
            FormFieldOverlayObject obj = null;
            // obj is assigned inside the lambda; a null result means the document did not convert
            // the field, and nothing further happens.
            MetBehoudVanScroll(() => obj = _doc.NeemVeldOver(veld));
            if (obj == null) return;
            WisselOverlayNaarPagina();
            _overlay.Select(obj);
            WerkContextBalkBij();
            Invalidate();
        }

        // Werk: een veld van het formulier met de muis eroverheen licht op het werkveld op
        // Alleen als er geen ander gereedschap actief is en er geen object onder de muis ligt
        private void VeldHover(Point overlayPunt)
        {
            DocumentController.VeldTreffer hit = null;
            // Field hit-testing only runs when the document is open and no other tool, pending
            // object or overlay object claims the point. Otherwise hit stays null.
            if (_doc.IsOpen && !_overlay.ColorPickMode && !_tekstvakModus && !EbActief
                && _wachtendObject == null && !RaaktOverlayObject(overlayPunt)
                && GeplaatstObjectOp(overlayPunt) == null)
                hit = VeldOnder(overlayPunt);
            if (hit != null)
            {
                _afbHover = null;
                // Cursor choice: SizeAll when fields are objects, No for fields that cannot be
                // filled, IBeam for text fields, Hand for the other kinds.
                var ic = VeldenAlsObject ? Cursors.SizeAll
                    : (!hit.Invulbaar ? Cursors.No : (hit.Info.Soort == "tekst" ? Cursors.IBeam : Cursors.Hand));
                if (_overlay.RustCursor != ic) _overlay.RustCursor = ic;        // alleen bij wijziging
            }
            else if (_veldHover != null && _afbHover == null)
                _overlay.RustCursor = Cursors.Default;          // terug naar de gewone cursor
            // Hits are compared by reference. The tooltip and the repaint happen only when that
            // reference changes.
            bool veranderd = !ReferenceEquals(hit, _veldHover);
            _veldHover = hit;
            if (veranderd)
            {
                ToonVeldTip(hit, overlayPunt);
                Invalidate();
            }
        }

        // Werk: toont de uitleg van het veld onder de muis
        private void ToonVeldTip(DocumentController.VeldTreffer veld, Point overlayPunt)
        {
            string tip = veld != null && veld.Info != null ? (veld.Info.Tooltip ?? "").Trim() : "";
            VeldTipTekst = tip;
            if (_veldTip == null)
            {
                // The ToolTip is created lazily, on the first non-empty text, and disposed
                // together with this control.
                if (tip.Length == 0) return;
                _veldTip = new ToolTip { ShowAlways = true };
                Disposed += (s, e) => _veldTip.Dispose();
            }
            // The tip appears 12 px right and 22 px below the mouse and disappears after 5000 ms.
            if (tip.Length == 0) _veldTip.Hide(_overlay);
            else _veldTip.Show(tip, _overlay, overlayPunt.X + 12, overlayPunt.Y + 22, 5000);
        }

        private void VeldenTeken(Graphics g, int bx, int by, int bw, int bh)
        {
            // Draws nothing without an open document, a valid page number and a positive page
            // size.
            if (!_doc.IsOpen || _paginaNr < 1) return;
            var velden = _doc.Velden(_paginaNr);
            if (velden.Count == 0) return;
            var mKl = _doc.PaginaMaat(_paginaNr);
            if (mKl.Width <= 0 || mKl.Height <= 0) return;
            // Scale factors from page units to the drawn page area bx, by, bw, bh; each field
            // rectangle is offset and scaled by them.
            float sx = bw / mKl.Width, sy = bh / mKl.Height;
            using (var invul = new SolidBrush(Color.FromArgb(55, 120, 150, 255)))
            using (var vast = new SolidBrush(Color.FromArgb(70, 150, 150, 150)))
            using (var naam = new SolidBrush(Color.FromArgb(120, 120, 120)))
            using (var pen = new Pen(Color.FromArgb(220, 51, 120, 220), 1.5f))
            using (var vereist = new Pen(Color.FromArgb(200, 215, 40, 40), 1.2f))
            using (var zoek = new Pen(Color.FromArgb(230, 20, 60, 160), 1.5f) { DashStyle = DashStyle.Dot })
            {
                foreach (var v in velden)
                {
                    if (!v.Invulbaar && !VeldenAlsObject) continue;     // niet invulbaar: alleen tonen als velden objecten zijn
                    var r = new RectangleF(bx + v.WeergaveVak.X * sx, by + v.WeergaveVak.Y * sy,
                        v.WeergaveVak.Width * sx, v.WeergaveVak.Height * sy);
                    bool vastV = v.Info.AlleenLezen;
                    // Read-only fields are filled grey, the others blue. The red outline for
                    // required fields is drawn only when they are editable.
                    g.FillRectangle(vastV ? vast : invul, r);
                    if (v.Info.Vereist && !vastV) g.DrawRectangle(vereist, r.X, r.Y, r.Width, r.Height);
                    // Werk: een leeg veld laat als object zijn uitleg of naam zien
                    if (VeldenAlsObject && string.IsNullOrEmpty(v.Info.Waarde) && v.Info.Soort != "vink" && v.Info.Soort != "rondje")
                    {
                        string label = !string.IsNullOrEmpty(v.Info.Tooltip) ? v.Info.Tooltip : v.Info.Naam;
                        // Font height is the smaller of 55% of the box height and 9 page units,
                        // but never below 6 px. Example: box height 20 with sx 1.5 gives min(11,
                        // 13.5) = 11 px.
                        float px = Math.Max(6f, Math.Min(r.Height * 0.55f, 9f * sx));
                        using (var letter = new Font("Arial", px, FontStyle.Regular, GraphicsUnit.Pixel))
                        using (var sf = new StringFormat
                        {
                            LineAlignment = StringAlignment.Center,
                            Trimming = StringTrimming.EllipsisCharacter,
                            FormatFlags = StringFormatFlags.NoWrap
                        })
                            g.DrawString(label ?? "", letter, naam,
                                new RectangleF(r.X + 3, r.Y, Math.Max(1f, r.Width - 6), r.Height), sf);
                    }
                    string sleut = v.Sleutel.ToString();
                    // The hovered and focused fields are matched by their key's string form. The
                    // focus frame is dotted and drawn 2 px outside the box.
                    if (_veldHover != null && _veldHover.Sleutel.ToString() == sleut)
                        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    if (_veldFocus == sleut)
                        g.DrawRectangle(zoek, r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4);
                }
            }
        }

        private bool VeldMenuOp(Point overlayPunt)
        {
            var veld = VeldOnder(overlayPunt);
            // Returns false when no field is under the point, so the caller can handle the click
            // another way.
            if (veld == null) return false;
            var menu = new ContextMenuStrip();
            if (veld.Invulbaar && veld.Info.Soort == "tekst")
                menu.Items.Add(TekstFlyout.Vertaal("ui2_field_fill", "Invullen"), null, (s, e) => BeginInvullen(veld, false));
            // Werk: het formulierveld wordt een eigen object, dat vrij verhuist en mag overlappen
            menu.Items.Add(TekstFlyout.Vertaal("ui2_field_move", "Veld verplaatsen of op maat maken"), null, (s, e) => NeemVeldOver(veld));
            // The icon is 16 px at 96 DPI and scales with it; at 144 DPI it is 24 px, and it never
            // goes below 16.
            int maat = Math.Max(16, (int)Math.Round(16 * ObneVio.Beeld.Dpi(this) / 96f));
            var prullaken = new Bitmap(maat, maat);
            using (var gg = Graphics.FromImage(prullaken))
            {
                gg.SmoothingMode = SmoothingMode.AntiAlias;
                RailIcoon.TekenActie(gg, RailIcoon.Actie.Verwijderen, new Rectangle(0, 0, maat, maat), Theme.Tekst);
            }
            menu.ImageScalingSize = new Size(maat, maat);                 // pictogrammen op schermschaal
            var prullak = new ToolStripMenuItem(TekstFlyout.Vertaal("ui2_field_del", "Veld verwijderen"), prullaken);
            // Permission is checked when the item is clicked, not when the menu is built.
            prullak.Click += (s, e) => { if (BewerkenToegestaan()) MetBehoudVanScroll(() => _doc.VerwijderVeld(veld.Sleutel)); };
            menu.Items.Add(prullak);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(TekstFlyout.Vertaal("ui2_field_reset", "Alle velden leegmaken"), null, (s, e) => { if (BewerkenToegestaan()) MetBehoudVanScroll(() => _doc.LeegVelden()); });
            // Werk: menu en zelf getekend pictogram worden na het sluiten opgeruimd
            menu.Closed += (s, e) => BeginInvoke((Action)(() => { menu.Dispose(); prullaken.Dispose(); }));
            menu.Show(_overlay, overlayPunt);
            return true;
        }

        /// <summary>
        /// Static, so this list and the cache below are shared by every CanvasHost instance. Cache
        /// keys ignore case.
        /// </summary>
        private static readonly List<PrivateFontCollection> _ebVerzamelingen = new List<PrivateFontCollection>();
        private static readonly Dictionary<string, FontFamily> _ebFontCache = new Dictionary<string, FontFamily>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A plain holder of a zoom value, a flag and a point, with no behaviour of its own.
        /// </summary>
        internal sealed class Weergave
        {
            public int Zoom;
            public bool Passend;
            public Point Schuif;
        }
    }
}
