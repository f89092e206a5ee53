/*
 * Holds the classic window's document state and the page steps the other parts of Form1 call. DPL
 * has one selected document and page, and docid (0 = nothing open) is the document the window
 * shows. Each page edit (move, delete, insert, numbering, letterhead) changes the DPL document
 * first. It then moves the per-page overlay entries along with the pages and ends in
 * NaPaginaWijziging, which counts the change, recounts pages and redraws the large page and the
 * thumbnails. The letterhead steps build temporary DPL copies of the open document: one for the
 * preview, dropped after the current window message, and one that replaces the document when the
 * letterhead is applied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using PDFixer.Ui2;
using RensaRio;

namespace PDFixer
{
    // Het klassieke venster: de toestand en de stappen die de andere drie delen van Form1
    // aanroepen (pagina's tonen, draaien, nummeren, invoegen, briefpapier, licentie).
    public partial class Form1
    {
        private static readonly string DEBENU_KEY = ObneVio.FB.debenukey;

        /// <summary>
        /// One library instance for every document: SelectDocument and SelectPage set shared state,
        /// so a step that selects a copy or another page must select docid or the active page again
        /// afterwards.
        /// </summary>
        private DebenuPDFLibraryDLL1611.PDFLibrary DPL;
        /// <summary>
        /// docid 0 means no document is open; change_in_doc1 counts edits, and any value above 0
        /// makes knoptext add an asterisk.
        /// </summary>
        private int docid, unlockres, i, change_in_doc1;
        private string inpfile = "", fname = "", parmfilename = "", localdir = "", tempdir = "", country = "", selpage = "1";
        /// <summary>
        /// act_pagei is 1-based and starts at page 1.
        /// </summary>
        private int curpdf_maxpag, curpdf_rotation, curpdf_curpag, act_pagei = 1;
        private double curpdf_pagew, curpdf_pageh;
        private string curpdf_name = "";
        private double zoomFactor = 1.0;
        /// <summary>
        /// Degrees set by cbdirection: index 0 gives 90, 1 gives 180, 2 gives 270.
        /// </summary>
        private int rotate = 90;
        private int currentOverlayPage;
        /// <summary>
        /// Keyed by page number, so every step that moves, removes or inserts pages renumbers these
        /// keys through RenumberOverlays.
        /// </summary>
        private readonly Dictionary<int, List<PdfOverlayObject>> allPageOverlays = new Dictionary<int, List<PdfOverlayObject>>();
        private readonly Dictionary<int, OverlayCanvas.History> _pageHistories = new Dictionary<int, OverlayCanvas.History>();
        private readonly List<Panel> _thumbPanels = new List<Panel>();
        private readonly List<PictureBox> _thumbPbs = new List<PictureBox>();
        private readonly List<Label> _thumbDps = new List<Label>();
        /// <summary>
        /// One flag per thumbnail slot telling whether it shows a real page; rebuild_small
        /// recreates it when the slot count changes.
        /// </summary>
        private bool[] _thumbHasPage = new bool[0];
        private bool _thumbUiVisible, _suppressLangChange;
        private Dictionary<Control, int> _centerBaseLeft, _topRightBaseLeft;
        private int _clusterBaseRight, _bp1BaseWidth, _normalFormHeight;
        private Action<bool> _startUpdateFlow;

        // Vertaalde teksten (translateKW).
        private string pagina, rotateunsaved, clnnovalidlic, saveing, faqpdfinsert, openmasterfile, openaddfile, openoutput, floaderror,
                       besure0, besure1, besure2, afterpage, beforepage, addbefore, addafter;

        // ---------------------------------------------------------------
        // Opbouw van het venster
        // ---------------------------------------------------------------

        private void ApplyDisplayScaling()
        {
            // AutoScaleMode.Font heeft het venster al geschaald; dit is de hoogte in gewone stand.
            _normalFormHeight = Height;
        }

        /// <summary>
        /// The numbering panel takes the insert panel's place and size; btnaddpage_Click hides one
        /// when it shows the other, so they never overlap on screen.
        /// </summary>
        private void FixNummeringLayout()
        {
            panel11.Location = panel9.Location;
            panel11.Size = panel9.Size;
            Doaddnumbers.Location = Doaddpage.Location;
        }

        private void FitColumnToHeight()
        {
            // Height from the column's top to the bottom of the client area, less 4 pixels: a
            // client height of 700 with Top 120 gives 576. Values of 100 or less are skipped so a
            // tiny window never collapses the column.
            int h = ClientSize.Height - addEasePanelControl1.Top - 4;
            if (h > 100) addEasePanelControl1.Height = h;
        }

        // Wat rechts van het briefpapierblok staat, schuift mee als de pagina breder wordt.
        private void BouwBlokRechtsboven()
        {
            // Stores each control's distance from lhPanel's right edge, so the controls can keep
            // that offset when lhPanel widens.
            _topRightBaseLeft = new Dictionary<Control, int>();
            foreach (Control c in new Control[] { lblTaal, cmbLang, btnLicense, btnhelp })
                _topRightBaseLeft[c] = c.Left - lhPanel.Right;
        }

        private void apnotvisible()
        {
            panel9.Visible = false;
            Doaddpage.Visible = false;
            panel11.Visible = false;
            Doaddnumbers.Visible = false;
        }

        // De opslaan-knop toont of er iets te bewaren is.
        private void knoptext()
        {
            // Falls back to "Opslaan" without a translation; after one edit change_in_doc1 is 1
            // and the button reads "Opslaan *".
            string t = Lang.Get("savefile");
            if (string.IsNullOrEmpty(t)) t = "Opslaan";
            btnsavefile.Text = change_in_doc1 > 0 ? t + " *" : t;
        }

        private void adjust_pagnr(string pag)
        {
            // Non-numbers and values below 1 become 1; values above the page count become the last
            // page, but only once the count is known. "12" with 9 pages gives 9, shown as "009".
            int p;
            if (!int.TryParse(pag, out p) || p < 1) p = 1;
            if (curpdf_maxpag > 0 && p > curpdf_maxpag) p = curpdf_maxpag;
            act_pagei = p;
            actpage.Text = p.ToString("D3");
        }

        /// <summary>Toont pagina page groot, met de eigen objecten van die pagina.</summary>
        private void NavigateLargeView(int page)
        {
            if (docid == 0 || page < 1) return;
            // Only when switching pages are the shown page's overlays stored before
            // LoadPageOverlays loads those of the new page.
            if (currentOverlayPage != page) SaveCurrentPageOverlays();
            DPL.SelectDocument(docid);
            DPL.SelectPage(page);
            // The size is read after selecting the page, so ResizePageView works with this page's
            // dimensions.
            curpdf_pagew = DPL.PageWidth();
            curpdf_pageh = DPL.PageHeight();
            ResizePageView();
            getimagofdocid(docid, pageview, page, fname);
            LoadPageOverlays(page);
        }

        /// <summary>Vult de miniaturen vanaf pagina first.</summary>
        private void rebuild_small(int first)
        {
            if (docid == 0) return;
            if (_thumbHasPage.Length != _thumbPbs.Count) _thumbHasPage = new bool[_thumbPbs.Count];
            if (first < 1) first = 1;
            // Slot s shows page first + s: with first 5, 10 pages and 8 slots, slots 0 to 5 show
            // pages 5 to 10 and slots 6 and 7 stay empty.
            for (int s = 0; s < _thumbPbs.Count; s++)
            {
                int p = first + s;
                bool echt = p <= curpdf_maxpag;
                _thumbHasPage[s] = echt;
                _thumbDps[s].Text = echt ? p.ToString() : "";
                _thumbPanels[s].BackColor = Color.DarkGray;
                if (echt) getimagofdocid(docid, _thumbPbs[s], p, fname);
                else { _thumbPbs[s].Visible = false; _thumbPbs[s].Image = null; }
                // The first eight slots stay visible even when empty; later slots only when they
                // hold a page, and none while the thumbnail UI is hidden.
                _thumbPanels[s].Visible = _thumbUiVisible && (s < 8 || echt);
                _thumbDps[s].Visible = _thumbUiVisible && (s < 8 || echt);
            }
            // Selects the active page again after the loop, so later DPL calls act on it.
            DPL.SelectPage(act_pagei);
        }

        /// <summary>Laadt een beeld zonder het bestand open te houden.</summary>
        private void loadimage(string file, PictureBox plaats)
        {
            if (!File.Exists(file)) return;
            Image nieuw;
            // Image.FromStream needs its stream for the image's lifetime, so the picture is copied
            // into a new Bitmap; the stream and the source image can then be closed and the file
            // stays free.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var bron = Image.FromStream(fs))
                nieuw = new Bitmap(bron);
            // The old image is disposed only after the new one is assigned, so the PictureBox
            // never holds a disposed image.
            Image oud = plaats.Image;
            plaats.Image = nieuw;
            if (oud != null) oud.Dispose();
        }

        private void pagescroll2_ValueChanged(object sender, EventArgs e)
        {
            if (docid == 0) return;
            // The scrollbar value is the page shown in the first thumbnail slot.
            rebuild_small(pagescroll2.Value);
        }

        private void cbdirection_SelectedIndexChanged(object sender, EventArgs e)
        {
            rotate = 90 * (cbdirection.SelectedIndex + 1);
        }

        // Alles terug naar het begin: geen selectie, geen open paneel.
        private void resetsel_Click(object sender, EventArgs e)
        {
            listBox1.Items.Clear();
            apnotvisible();
            paneluit1();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing stops when there are unsaved changes and the user does not confirm; the
            // position is stored under "Rotate" only when the window really closes.
            if (HasUnsavedChanges() && !ConfirmDiscardChanges()) { e.Cancel = true; return; }
            Settings.SaveFormPosition(this, "Rotate");
        }

        private void cmbLang_SelectedIndexChanged(object sender, EventArgs e)
        {
            // _suppressLangChange lets code change the selection without saving a language or
            // translating again.
            if (_suppressLangChange || cmbLang.SelectedIndex < 0) return;
            // The order must match cmbLang's items: index 0 is Dutch, 1 English, and so on.
            string[] codes = { "nl", "en", "de", "fr", "es", "it", "pt", "pl", "sv", "ru", "ja", "zh", "ar", "tr" };
            country = codes[cmbLang.SelectedIndex];
            Settings.Set("Opties", "Language", country);
            translateKW();
            addEasePanelControl1.ApplyTranslations();
        }

        private void btnLicense_Click(object sender, EventArgs e)
        {
            LicentiePoort.ToonLicentieVenster(this);
        }

        private void btnhelp_Click(object sender, EventArgs e)
        {
            ShortcutsForm.ShowFor(this, faqpdfinsert);
        }

        // ---------------------------------------------------------------
        // Pagina's: verplaatsen, verwijderen, invoegen, nummeren
        // ---------------------------------------------------------------

        private void NaPaginaWijziging(int vanafPagina, int toon)
        {
            // Shared ending of every page edit. Cached page images are dropped from vanafPagina on
            // (at least page 1), the page count is read again, and only then is toon clamped to
            // it. Deleting page 6 of 6 gives toon 6, clamped to the new last page 5.
            change_in_doc1++;
            knoptext();
            deljpgfrom_page(Math.Max(1, vanafPagina), fname);
            getmaxpag();
            adjust_pagnr(Math.Min(Math.Max(1, toon), curpdf_maxpag).ToString());
            NavigateLargeView(act_pagei);
            // The thumbnails restart at the scrollbar position, clamped to the new page count.
            rebuild_small(Math.Max(1, Math.Min(pagescroll2.Value, curpdf_maxpag)));
        }

        private void VerplaatsPagina(int naar)
        {
            // Nothing happens without a document, outside 1..page count or for the same page, so
            // moving up from page 1 or down from the last page does nothing.
            if (docid == 0 || naar < 1 || naar > curpdf_maxpag || naar == act_pagei) return;
            SaveCurrentPageOverlays();
            int van = act_pagei;
            DPL.SelectPage(van);
            // If the library reports a failure, the overlays are left as they are.
            if (DPL.MovePage(naar) != 1) return;
            // Overlay pages are swapped: moving page 3 up to 2 gives the overlays of 3 to page 2
            // and those of 2 to page 3. The buttons only move one place.
            RenumberOverlays(p => p == van ? naar : p == naar ? van : p);
            // The old page number now refers to a different page, so the canvas no longer belongs
            // to any page before the views are rebuilt.
            currentOverlayPage = 0;
            NaPaginaWijziging(Math.Min(van, naar), naar);
        }

        private void btnmoveup_Click(object sender, EventArgs e) { VerplaatsPagina(act_pagei - 1); }

        private void btnmovedown_Click(object sender, EventArgs e) { VerplaatsPagina(act_pagei + 1); }

        private void btndelpage_Click(object sender, EventArgs e)
        {
            // The only page of a document is never deleted.
            if (docid == 0 || curpdf_maxpag <= 1) return;
            string vraag = Lang.Get("besure0");
            if (string.IsNullOrEmpty(vraag)) vraag = "Deze pagina verwijderen?";
            if (MessageBox.Show(this, vraag, "PDFixer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            SaveCurrentPageOverlays();
            int weg = act_pagei;
            DPL.DeletePages(weg, 1);
            // Overlays of the removed page map to 0, and later pages move down one: after deleting
            // page 3, page 4 becomes 3 and page 5 becomes 4.
            RenumberOverlays(p => p == weg ? 0 : p > weg ? p - 1 : p);
            currentOverlayPage = 0;
            NaPaginaWijziging(weg, weg);
        }

        private void btnaddpage_Click(object sender, EventArgs e)
        {
            // The insert panel opens only when the input file exists on disk, and the numbering
            // panel is hidden because it occupies the same place.
            if (!File.Exists(inpfile)) return;
            panel11.Visible = false;
            Doaddnumbers.Visible = false;
            panel9.Visible = true;
            Doaddpage.Visible = true;
        }

        // Voegt de pagina's van een ander bestand in, voor of na de actieve pagina.
        private void Doaddpage_Click(object sender, EventArgs e)
        {
            if (docid == 0) return;
            using (var dlg = new OpenFileDialog { Filter = "PDF files|*.pdf", Title = openaddfile })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                SaveCurrentPageOverlays();
                // The count before the merge tells how many pages arrive and that they start at
                // oud + 1.
                int oud = curpdf_maxpag;
                if (DPL.LoadFromFile(dlg.FileName, "") != 1)
                {
                    // After a failed load the own document is selected again before the error is
                    // shown.
                    DPL.SelectDocument(docid);
                    MessageBox.Show(this, floaderror + " : " + DPL.LastErrorCode(), "PDFixer");
                    return;
                }
                // The loaded document is the selected one; its id is taken before switching back
                // to docid.
                int erbij = DPL.SelectedDocument();
                DPL.SelectDocument(docid);
                DPL.MergeDocument(erbij);
                int nieuw = DPL.PageCount() - oud;
                // Active page 3 in a 5-page file with two pages added after it gives plek 4; the
                // new pages start as pages 6 and 7.
                int plek = cbafter.Checked ? act_pagei + 1 : act_pagei;
                // De nieuwe pagina's staan achteraan: één voor één naar hun plek.
                for (int k = 0; k < nieuw && plek + k <= oud + k; k++)
                {
                    DPL.SelectPage(oud + 1 + k);
                    DPL.MovePage(plek + k);
                }
                // Overlays from plek on move by nieuw pages: in the example, pages 4 and 5 become
                // 6 and 7.
                RenumberOverlays(p => p >= plek ? p + nieuw : p);
                currentOverlayPage = 0;
                apnotvisible();
                NaPaginaWijziging(plek, plek);
            }
        }

        // Paginanummers volgens het paneel (de instellingen blijven bewaard in de sectie Rotate).
        private void Doaddnumbers_Click(object sender, EventArgs e)
        {
            if (docid == 0) return;
            int vanaf, nummer, grootte;
            // Fallbacks: start page 1, first number 1, text size 11 when below 4 or not a number,
            // and mask "- # -" when the text has no '#'.
            if (!int.TryParse(textBox1.Text, out vanaf) || vanaf < 1) vanaf = 1;
            if (!int.TryParse(textBox2.Text, out nummer)) nummer = 1;
            if (!int.TryParse(textBox4.Text, out grootte) || grootte < 4) grootte = 11;
            string masker = textBox3.Text.Contains("#") ? textBox3.Text : "- # -";
            Settings.Set("Rotate", "Boven_Onder", comboBox1.SelectedIndex.ToString());
            Settings.Set("Rotate", "Links_rechts", comboBox2.SelectedIndex.ToString());
            Settings.Set("Rotate", "Char_setindex", comboBox3.SelectedIndex.ToString());
            Settings.Set("Rotate", "Char_Size", grootte.ToString());
            Settings.Set("Rotate", "Start_page", vanaf.ToString());
            Settings.Set("Rotate", "Start_pagenum", nummer.ToString());
            Settings.Set("Rotate", "Page_Mask", masker);
            Settings.Set("Rotate", "Marge_TopBot", ((int)margetopbot.Value).ToString());
            Settings.Set("Rotate", "Marge_LeftRight", ((int)margelr.Value).ToString());

            SaveCurrentPageOverlays();
            // Courier, Courier Bold, Helvetica, Helvetica Bold, Times, Times Bold (standaardletters van de engine).
            int[] letters = { 0, 1, 4, 5, 8, 9 };
            // The combo index is clamped to 0..5, so no selection (-1) gives the first standard
            // font.
            int font = DPL.AddStandardFont(letters[Math.Max(0, Math.Min(letters.Length - 1, comboBox3.SelectedIndex))]);
            double boven = (double)margetopbot.Value, zij = (double)margelr.Value;
            // The number grows with the page: start page 3 with number 1 puts 1 on page 3 and 2 on
            // page 4.
            for (int p = vanaf; p <= curpdf_maxpag; p++, nummer++)
            {
                DPL.SelectPage(p);
                // The y formula counts from the bottom edge: index 1 puts the text at ph - boven -
                // grootte, near the top, and any other index at boven.
                DPL.SetOrigin(0);
                DPL.SelectFont(font);
                DPL.SetTextSize(grootte);
                DPL.SetTextColor(0, 0, 0);
                string tekst = masker.Replace("#", nummer.ToString());
                double pw = DPL.PageWidth(), ph = DPL.PageHeight(), tw = DPL.GetTextWidth(tekst);
                // Index 1 is left at the margin, 2 right-aligned to the margin, otherwise centred:
                // pw 595, tw 40 and zij 20 give 20, 535 or 277.5.
                double x = comboBox2.SelectedIndex == 1 ? zij : comboBox2.SelectedIndex == 2 ? pw - zij - tw : (pw - tw) / 2;
                double y = comboBox1.SelectedIndex == 1 ? ph - boven - grootte : boven;
                DPL.DrawText(x, y, tekst);
            }
            // Restores the origin the rest of the form uses, as Letterhead_HerstelMotor also does.
            DPL.SetOrigin(1);
            apnotvisible();
            // Images are redone from the first numbered page, and the active page stays on screen.
            NaPaginaWijziging(vanaf, act_pagei);
        }

        // ---------------------------------------------------------------
        // Handtekening transparant maken (de handtekeningtool)
        // ---------------------------------------------------------------

        private bool OpenSignTool(string path)
        {
            using (var f = new SignToolForm())
            {
                if (!string.IsNullOrEmpty(path)) f.InitialImagePath = path;
                Telemetry.SignToolOpened();
                if (f.ShowDialog(this) != DialogResult.OK) return false;
            }
            // Only after OK, and after the tool window is disposed, does the side panel get the
            // signatures returned by SaveFromSignTool.
            addEasePanelControl1.RefreshSignatures(SignatureLibrary.SaveFromSignTool(null));
            return true;
        }

        private void ModifyPage_Click(object sender, EventArgs e)
        {
            OpenSignTool(null);
        }

        private string BuildLayoutReport()
        {
            var sb = new StringBuilder();
            // A text snapshot of the window: its size and state, the bounds of the main controls
            // with hidden ones marked "(verborgen)", and the document, page and zoom.
            sb.AppendLine("PDFixer Form1 " + ClientSize.Width + "x" + ClientSize.Height + " " + WindowState);
            foreach (Control c in new Control[] { addEasePanelControl1, bp1panel, pageview, _overlayCanvas, lhPanel, panel1, panel9, panel11, pagescroll2 })
                sb.AppendLine(c.Name + ": " + c.Bounds + (c.Visible ? "" : " (verborgen)"));
            sb.AppendLine("document: " + (docid == 0 ? "-" : inpfile) + ", pagina " + act_pagei + "/" + curpdf_maxpag + ", zoom " + zoomFactor);
            return sb.ToString();
        }

        // ---------------------------------------------------------------
        // Licentie: opslaan en een kopie zonder proefstempel alleen met licentie
        // ---------------------------------------------------------------

        private void LicenseUi_Startup()
        {
            string proef = LicentiePoort.TrialTekst();
            // The title gets the trial text only when there is one.
            if (!string.IsNullOrEmpty(proef)) Text = Text + "  —  " + proef;
        }

        private bool LicenseUi_EnsureAllowed()
        {
            // The silent check comes first; the message (with a Dutch fallback) appears only when
            // saving is not allowed.
            if (LicentiePoort.MagOpslaanStil()) return true;
            string t = string.IsNullOrEmpty(clnnovalidlic) ? "Zonder geldige licentie kan PDFixer niet opslaan." : clnnovalidlic;
            MessageBox.Show(this, t, "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        private bool LicenseUi_OutputUnrestricted()
        {
            // The same check without a message, for callers that only need yes or no.
            return LicentiePoort.MagOpslaanStil();
        }

        private string LicenseUi_FaqUrl()
        {
            return Lang.Get("faq_url");
        }

        // ---------------------------------------------------------------
        // Briefpapier (019's sets): het paneel lhPanel kiest de set en de plaats; gelegd zoals het nieuwe venster
        // (DocumentController.LegBriefpapier), nu of bij opslaan
        // ---------------------------------------------------------------

        private int _lhOpDoc;            // het document (docid) waar het briefpapier al op staat
        private int _lhVoorbeeld;        // kopie van het document met het briefpapier, voor het voorbeeld; 0 = geen
        /// <summary>
        /// True while a page of the copy is drawn; Letterhead_TryShowPreview then declines, so
        /// drawing the copy does not start another preview draw.
        /// </summary>
        private bool _lhVoorbeeldTonen;
        private LetterheadManagerControl _setsBeheer;

        private void Letterhead_AfterAppInit()
        {
            // Fills the panel with the selectable sets and selects the set used last.
            lhPanel.FillSets(LetterheadStore.GetKiesbareSetNames(), LetterheadStore.GetLastSet());
            lhPanel.ApplyChecked = Settings.Get("Letterhead", "ApplyOnSave", "0") == "1";
            lhPanel.ApplyTranslations();   // vult de posities, die ShowPosition kiest
            // Setting InFront "1" selects position 0, anything else position 1; PositionChanged
            // writes it back the same way.
            lhPanel.ShowPosition(Settings.Get("Letterhead", "InFront", "0") == "1" ? 0 : 1);
            lhPanel.SetChanged += (s, e) => { LetterheadStore.SetLastSet(lhPanel.SelectedSetName); Letterhead_Vernieuw(); };
            lhPanel.ApplyChanged += (s, e) => { Settings.Set("Letterhead", "ApplyOnSave", lhPanel.ApplyChecked ? "1" : "0"); Letterhead_Vernieuw(); };
            lhPanel.PositionChanged += (s, e) => { Settings.Set("Letterhead", "InFront", lhPanel.SelectedPosition == 0 ? "1" : "0"); Letterhead_Vernieuw(); };
            lhPanel.PreviewChanged += (s, e) => Letterhead_Vernieuw();
            lhPanel.ApplyNowClicked += (s, e) => Letterhead_Toepassen();
            // Reload opens inpfile from disk again.
            lhPanel.ReloadClicked += (s, e) => OpenPdfPath(inpfile);
            lhPanel.ManageClicked += (s, e) => Letterhead_SetsBeheren();
            lhPanel.Visible = true;
        }

        /// <summary>Na een andere set, plaats of keuze: het paneel en de pagina's opnieuw, met of zonder het voorbeeld.</summary>
        private void Letterhead_Vernieuw()
        {
            // Shown as applied only when the open document is the one the letterhead was put on.
            lhPanel.SetAppliedState(docid != 0 && _lhOpDoc == docid);
            if (docid != 0)
            {
                // Every page image is dropped from page 1 on, since a letterhead or preview choice
                // changes all pages.
                deljpgfrom_page(1, fname);
                NavigateLargeView(act_pagei);
                rebuild_small(Math.Max(1, Math.Min(pagescroll2.Value, curpdf_maxpag)));
            }
            Letterhead_RenderPreview();
        }

        // Het plaatje van het paneel: pagina 1 zoals de set hem maakt (het voorblad, anders de eerste pagina met het briefpapier).
        private void Letterhead_RenderPreview()
        {
            LetterheadSet set = GekozenBriefpapier();
            lhPanel.ShowParts(set);
            Image beeld = null;
            if (set != null)
            {
                // A set with front cover pages previews its first cover at resolution 40;
                // otherwise page 1 of the preview copy is rendered.
                OmslagVoorbeeld omslagen = OmslagVoorbeeld.Bepaal(DPL, set);
                if (omslagen.VoorAantal > 0) beeld = OmslagVoorbeeld.Render(DPL, omslagen.Voor[0], 40, tempdir, Program.DllDir);
                else if (docid != 0 && Letterhead_MaakVoorbeeld())
                {
                    string jpg = Path.Combine(tempdir, "briefpapier-pagina1.jpg");
                    DPL.SelectDocument(_lhVoorbeeld);
                    // Image.FromFile keeps the file locked until disposed, so the picture is
                    // copied and the source closed at once.
                    if (DPL.RenderPageToFile(40, 1, 1, jpg) == 1) using (var bron = Image.FromFile(jpg)) beeld = new Bitmap(bron);
                }
                if (docid != 0) DPL.SelectDocument(docid);
            }
            lhPanel.SetPreviewImage(beeld);
        }

        private void Letterhead_OnDocumentLoaded()
        {
            lhPanel.SetDocumentLoaded(true);
            lhPanel.SetAppliedState(false);
            Letterhead_RenderPreview();
        }

        // Met 'Voorbeeld tonen' toont de pagina de kopie met het briefpapier; dezelfde plaatjes, die bij elke wijziging vervallen.
        private bool Letterhead_TryShowPreview(int docid0, PictureBox plaats, int pagenr, string filenaam)
        {
            // Declines while the copy is already being drawn, when no preview is wanted, or when
            // there is nothing to apply.
            if (_lhVoorbeeldTonen || !lhPanel.PreviewWanted || !Letterhead_WantInCopy()) return false;
            // A copy is only built when the page image is not yet in localdir\temp as
            // name_NNN.jpg, for example report_003.jpg for page 3.
            if (!File.Exists(Path.Combine(localdir, "temp", filenaam + "_" + pagenr.ToString("D3") + ".jpg")) && !Letterhead_MaakVoorbeeld()) return false;
            _lhVoorbeeldTonen = true;
            try { getimagofdocid(_lhVoorbeeld, plaats, pagenr, filenaam); }
            finally { _lhVoorbeeldTonen = false; DPL.SelectDocument(docid0); }
            return true;
        }

        // De kopie geldt voor dit ene bericht van het venster: een latere stap kan het document veranderen.
        private bool Letterhead_MaakVoorbeeld()
        {
            // A copy made earlier in the same message is reused.
            if (_lhVoorbeeld != 0) return true;
            _lhVoorbeeld = Letterhead_Kopie();
            if (_lhVoorbeeld == 0) return false;
            LetterheadSet set = Letterhead_Set();
            // The letterhead is laid only when a set is chosen and the open document does not
            // carry it yet; the coverage check runs without an owner window, where
            // Letterhead_Toepassen passes the form.
            if (set != null && _lhOpDoc != docid)
            {
                LetterheadDekkingControle.Voer(DPL, _lhVoorbeeld, set, null);
                DPL.SelectDocument(_lhVoorbeeld);
                string fout;
                DocumentController.LegBriefpapier(DPL, set, LetterheadDekking.Standaard, false, out fout);
            }
            DPL.SelectDocument(docid);
            // The copy is removed after the current message, so every draw in this message shares
            // it and the next change builds a fresh one.
            BeginInvoke(new Action(Letterhead_VergeetVoorbeeld));
            return true;
        }

        /// <summary>Een kopie van het geopende document in DPL, geselecteerd; 0 als dat niet lukt.</summary>
        private int Letterhead_Kopie()
        {
            // The same temp path is overwritten each time.
            string kopie = Path.Combine(tempdir, "briefpapier-kopie.pdf");
            DPL.SelectDocument(docid);
            // Saving and loading again gives a separate document with the current edits; on
            // success the copy stays selected, on failure docid is.
            if (DPL.SaveToFile(kopie) == 1 && DPL.LoadFromFile(kopie, "") == 1) return DPL.SelectedDocument();
            DPL.SelectDocument(docid);
            return 0;
        }

        private void Letterhead_VergeetVoorbeeld()
        {
            if (_lhVoorbeeld == 0) return;
            // Back to 0, so the next Letterhead_MaakVoorbeeld builds a new copy.
            DPL.RemoveDocument(_lhVoorbeeld);
            _lhVoorbeeld = 0;
            if (docid != 0) DPL.SelectDocument(docid);
        }

        private bool Letterhead_WantInCopy()
        {
            return lhPanel.ApplyChecked && _lhOpDoc != docid && GekozenBriefpapier() != null;
        }

        private void Letterhead_ApplyBeforeSave()
        {
            if (Letterhead_WantInCopy()) Letterhead_Toepassen();
        }

        private LetterheadSet GekozenBriefpapier()
        {
            string naam = lhPanel.SelectedSetName;
            return string.IsNullOrEmpty(naam) ? null : LetterheadStore.GetSet(naam);
        }

        /// <summary>De gekozen set, op de plaats die het paneel kiest.</summary>
        private LetterheadSet Letterhead_Set()
        {
            LetterheadSet set = GekozenBriefpapier();
            // Writes the panel's position into the set's FrontBack; GekozenBriefpapier leaves it
            // as it comes from the store.
            if (set != null) set.FrontBack = lhPanel.SelectedPosition;
            return set;
        }

        /// <summary>Zet de gekozen set op het geselecteerde document van lib (de kopie van "Voorbeeld").</summary>
        private bool Letterhead_ApplyToCopy(DebenuPDFLibraryDLL1611.PDFLibrary lib)
        {
            if (!Letterhead_WantInCopy()) return false;
            string fout;
            return DocumentController.LegBriefpapier(lib, Letterhead_Set(), LetterheadDekking.Standaard, true, out fout);
        }

        /// <summary>"Nu toepassen" en opslaan: de set op een kopie van het geopende document, die daarna het document is;
        /// achter de inhoud eerst de controle op wat het briefpapier zou bedekken, en de keuze die daaruit komt.</summary>
        private void Letterhead_Toepassen()
        {
            LetterheadSet set = Letterhead_Set();
            // Nothing to do without a document, without a set, or when this document already
            // carries the letterhead.
            if (docid == 0 || _lhOpDoc == docid || set == null) return;
            SaveCurrentPageOverlays();
            int kopie = Letterhead_Kopie();
            if (kopie == 0) return;
            // With the form as owner; the result tells whether the user aborted, which coverage to
            // use and which pages were restored.
            var controle = LetterheadDekkingControle.Voer(DPL, kopie, set, this);
            // The number of front cover pages shifts the overlays and the active page: with one
            // cover, page 2 becomes 3.
            int voor = OmslagVoorbeeld.Bepaal(DPL, set).VoorAantal;
            DPL.SelectDocument(kopie);
            string fout = null;
            // On abort or failure the copy is removed and the original stays open; a message
            // follows only on failure, "leeg" when no text came back.
            if (controle.Afgebroken || !DocumentController.LegBriefpapier(DPL, set, controle.Dekking, true, out fout))
            {
                DPL.RemoveDocument(kopie);
                DPL.SelectDocument(docid);
                if (!controle.Afgebroken) ShellForm.MeldBriefpapierFout(this, fout ?? "leeg");
                return;
            }
            if (controle.ErIsIetsHersteld) WitVlakMelding.Toon(this, controle.HersteldePaginas);
            // The copy replaces the original and is marked as carrying the letterhead, so
            // Letterhead_WantInCopy is false from now on and applying again does nothing.
            DPL.RemoveDocument(docid);
            docid = _lhOpDoc = kopie;
            DPL.SelectDocument(docid);
            lhPanel.SetAppliedState(true);
            RenumberOverlays(p => p + voor);
            currentOverlayPage = 0;
            NaPaginaWijziging(1, act_pagei + voor);
            Letterhead_RenderPreview();
        }

        /// <summary>"Sets beheren…": het setbeheer in het venster, zoals het nieuwe venster het toont.</summary>
        private void Letterhead_SetsBeheren()
        {
            // Created once and reused; the events are hooked only at creation, so they never fire
            // twice.
            if (_setsBeheer == null)
            {
                _setsBeheer = new LetterheadManagerControl();
                Controls.Add(_setsBeheer);
                _setsBeheer.Closed += (s, e) =>
                {
                    _setsBeheer.Visible = false;
                    lhPanel.FillSets(LetterheadStore.GetKiesbareSetNames(), LetterheadStore.GetLastSet());
                    Letterhead_Vernieuw();
                };
                _setsBeheer.OpenClassicRequested += (s, e) => ShellForm.OpenKlassiekSetbeheer(this);
            }
            // Init runs on every opening with the shared DPL and Letterhead_HerstelMotor to
            // restore the engine afterwards.
            _setsBeheer.Init(DPL, tempdir, Letterhead_HerstelMotor);
            _setsBeheer.ApplyTranslations();
            // Covers the area from bp1panel's corner to 8 pixels from the client edges, at least
            // 400 by 300.
            _setsBeheer.SetBounds(bp1panel.Left, bp1panel.Top, Math.Max(400, ClientSize.Width - bp1panel.Left - 8), Math.Max(300, ClientSize.Height - bp1panel.Top - 8));
            _setsBeheer.ShowFor(lhPanel.SelectedSetName);
        }

        /// <summary>Na het werk van het setbeheer of de demoset met de gedeelde motor: het eigen document en de oorsprong terug.</summary>
        private void Letterhead_HerstelMotor()
        {
            if (docid != 0) DPL.SelectDocument(docid);
            DPL.SetOrigin(1);
        }

        // "Briefpapier proberen" op het beginscherm: de demoset klaar, aan bij opslaan, op de voorbeeld-PDF.
        private void Letterhead_Demo()
        {
            string set = LetterheadDemoSet.EnsureCreated(DPL);
            // The engine is restored right after the demo set is made, before the result is
            // checked.
            Letterhead_HerstelMotor();
            if (set == null) { MessageBox.Show(this, floaderror, "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            LetterheadStore.SetLastSet(set);
            Settings.Set("Letterhead", "ApplyOnSave", "1");
            lhPanel.FillSets(LetterheadStore.GetKiesbareSetNames(), set);
            // Both apply-on-save and preview are switched on before the example PDF opens.
            lhPanel.ApplyChecked = lhPanel.PreviewChecked = true;
            OpenExamplePdf();
        }
    }
}
