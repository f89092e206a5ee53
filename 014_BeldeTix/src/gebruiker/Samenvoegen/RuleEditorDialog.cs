/*
 * A modal WinForms dialog that edits one name rule: its search text, its signature image, its
 * alignment, its offsets and its scale. The left panel shows a page of a sample PDF at the current
 * hit, with the found text highlighted, or a simulated letter when there is no hit. An overlay
 * object on that page holds the signature and can be dragged or resized. Rescan searches the
 * document with a temporary copy of the rule, ShowHit draws the page, and PlaceObject positions
 * the signature through Stempelen.Positie. Dragging flows back through UpdateReadout and Bereken
 * into the rule and the number boxes, while the number boxes flow forward through GetalGewijzigd;
 * the _vullen flag keeps the two directions from feeding each other. The passed rule's fields are
 * written while the dialog is open, not only in Commit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ObneVio;
using SyreVik;

namespace BeldeTix
{
  ///<summary>
  ///Een naamregel bewerken: de zoektekst, de handtekening, en waar die ten opzichte van de gevonden
  ///tekst komt. Links staat een voorbeelddocument of een nagebootste brief. In dat vak sleep je de
  ///handtekening met de muis naar zijn plek.
  ///</summary>
  public class RuleEditorDialog : Form
  {
    /// <summary>
    /// Shorthand so each label passes its translation key and its Dutch fallback text to Lang.T.
    /// </summary>
    private static string T(string key, string fallback) { return Lang.T(key, fallback); }

    ///<summary>True als de regel opgeslagen is.</summary>
    public static bool Edit(IWin32Window owner, Naamregel rule)
    {
      // A null rule returns false without showing the dialog.
      if (rule == null) { return false; }
      using (RuleEditorDialog dlg = new RuleEditorDialog(rule))
      {
        // Only Commit sets DialogResult.OK, so this is true only after a save passed validation;
        // the using disposes the form once ShowDialog returns.
        return dlg.ShowDialog(owner) == DialogResult.OK;
      }
    }

    private readonly Naamregel _rule;          //de regel waaraan het geschreven wordt
    /// <summary>
    /// Commit compares against this, ignoring case, so a rule may keep or re-case its own search
    /// text without tripping the duplicate check.
    /// </summary>
    private readonly string _oudeZoek;         //de zoektekst bij het openen; Rescan schrijft _rule.Search over
    private string _doc = "";                  //het gekozen voorbeelddocument
    /// <summary>
    /// Real hits only: near-miss results of kind RegelBijna are filtered out in Rescan.
    /// </summary>
    private List<Treffer> _hits = new List<Treffer>();
    /// <summary>
    /// Index into _hits; ShowHit clamps it to the list, and it stays 0 when the list is empty.
    /// </summary>
    private int _hitIndex = 0;
    private string _status = "";               //de reden waarom er geen treffers zijn
    /// <summary>
    /// Debounces typing in the search box; the interval and handlers are set in Load.
    /// </summary>
    private readonly Timer _typTimer = new Timer();
    private SignatureRender _render;           //geeft een blad van de brief weer
    /// <summary>
    /// Page size in points, reset to A4 (210 × 297 mm at 72 pt per inch) whenever no rendered page
    /// supplies real sizes.
    /// </summary>
    private double _pageW = 595.2756;          //de bladformaten van de geladen brief
    private double _pageH = 841.8898;
    /// <summary>
    /// Owned by the dialog: ShowHit disposes the previous sheet after the canvas has switched to
    /// the new one.
    /// </summary>
    private Image _sheet;                      //het blad dat nu in het vak staat
    private ImageOverlayObject _obj;           //de handtekening, op het blad
    private Treffer _proef;                    //de nagebootste brief, als er geen treffer is
    /// <summary>
    /// Saved y of the hit row, so ShowHit can move the hit label between its one-line and two-line
    /// layouts.
    /// </summary>
    private int _rijY;                         //de regel met de namen van de vindplaatsen
    private bool _vullen;                      //getallen worden neergezet: niet terugrekenen
    /// <summary>
    /// Cleared by every PlaceObject; decides whether the simulated hit shows the rule's own numbers
    /// or numbers computed from the box.
    /// </summary>
    private bool _gesleept;                    //het vak is met de muis aangeraakt
    /// <summary>
    /// Only the end-of-manipulation event sets this; it feeds the change-watcher string.
    /// </summary>
    private bool _aangeraakt;                  //iets gewijzigd: naar het nabewerken door
    /// <summary>
    /// Kept at least 1 because UpdateReadout divides by the pixel width.
    /// </summary>
    private int _imgPxW = 1;                   //de pixels van de handtekening
    private int _imgPxH = 1;

    ///<summary>De lettergrootte van de nagebootste brief: er is nog geen tekstlaag om te meten.</summary>
    private const double ProefKorps = 11d;

    ///<summary>Het voorbeeldblad heeft ongeveer de verhoudingen van een A4, als het blad zelf geen
    ///maten heeft.</summary>
    private const double A4Aspect = 0.7070706878738762;

    // De brief, links
    private readonly Panel _host = new Panel();
    private readonly OverlayCanvas _canvas = new OverlayCanvas();

    // Rechts, in volgorde
    private readonly Label _lblSearchCap = new Label();
    private readonly TextBox _txtSearch = new TextBox();
    private readonly Label _lblSearchTip = new Label();

    private readonly Label _lblSignCap = new Label();
    private readonly SignThumb _thumb = new SignThumb();
    private readonly Label _lblFile = new Label();
    private readonly Button _btnOther = new Button();

    private readonly CheckBox _chkActive = new CheckBox();
    private readonly Label _lblActiveTip = new Label();

    private readonly Label _lblDocCap = new Label();
    private readonly Button _btnDoc = new Button();
    private readonly Label _lblDoc = new Label();
    private readonly Button _btnHitPrev = new Button();
    private readonly Button _btnHitNext = new Button();
    private readonly Label _lblHits = new Label();

    private readonly Label _lblTip = new Label();

    private readonly Label _lblUitleg = new Label();

    private readonly Label _lblFijn = new Label();
    private readonly Label _lblRechts = new Label();
    private readonly Label _lblOmlaag = new Label();
    private readonly Label _lblGroot = new Label();
    private readonly NumericUpDown _numRechts = new NumericUpDown();
    private readonly Label _lblUitlijn = new Label();
    private readonly ComboBox _cmbUitlijn = new ComboBox();
    private readonly NumericUpDown _numOmlaag = new NumericUpDown();
    private readonly NumericUpDown _numGroot = new NumericUpDown();

    private readonly Button _btnOk = new Button();
    private readonly Button _btnCancel = new Button();

    /// <summary>
    /// Builds the whole layout with fixed pixel bounds; AutoScaleMode.None keeps those numbers as
    /// written.
    /// </summary>
    private RuleEditorDialog(Naamregel rule)
    {
      _rule = rule;
      // Captured before Rescan first overwrites _rule.Search with the cleaned text.
      _oudeZoek = rule.Search ?? "";
      Text = T("sig_rule_title", "Regel voor automatisch tekenen");
      // A missing or unreadable icon only leaves the default icon.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

      StartPosition = FormStartPosition.CenterParent;
      AutoScaleMode = AutoScaleMode.None;
      ClientSize = new Size(940, 680);
      MinimumSize = new Size(800, 580);
      BackColor = SystemColors.Control;
      Font = Lang.UiFont(8.25f);

      //Het vak waar de brief ligt
      _host.SetBounds(12, 12, 560, 620);
      _host.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      _host.BackColor = Color.FromArgb(120, 124, 128);
      // Every resize of the panel re-fits the sheet to keep the page ratio.
      _host.Resize += (s, e) => LayoutSheet();
      _canvas.LockAspect = true;
      _canvas.BackColor = Color.White;
      _canvas.BackgroundImageLayout = ImageLayout.Stretch;
      // Both manipulation events mark the box as dragged and refresh the readout, which writes the
      // dragged offsets into the rule; only ObjectManipulated also marks the dialog as changed.
      _canvas.ObjectManipulated += o => { _gesleept = true; _aangeraakt = true; UpdateReadout(); };
      // The watcher gets a string built from the touched flag and the signature path, so either a
      // finished drag or a different file changes it.
      Wijzigingsbewaker.Koppel(this, () => (_aangeraakt ? "1" : "0") + _rule.File);
      _canvas.ObjectManipulating += o => { _gesleept = true; UpdateReadout(); };
      _host.Controls.Add(_canvas);

      //De kolom ernaast
      int cx = 588, y = 12;

      _lblSearchCap.Text = T("sig_rule_search", "Als deze tekst in het document staat");
      _lblSearchCap.Font = Lang.UiFont(8.25f, FontStyle.Bold);
      _lblSearchCap.SetBounds(cx, y, 330, 16); y += 20;
      _txtSearch.SetBounds(cx, y, 320, 21);
      // Leaving the box or pressing Return rescans at once; plain typing rescans through the timer
      // wired in Load.
      _txtSearch.Leave += (s, e) => Rescan();
      _txtSearch.KeyDown += (s, e) =>
      {
        // SuppressKeyPress keeps the Return key from reaching the single-line box.
        if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Rescan(); }
      };
      y += 24;
      _lblSearchTip.Text = T("sig_rule_search_tip", "Let op hoofdletters: \"jansen\" vindt \"Jansen\" niet. Een deel van een woord mag: \"Jansen\" vindt ook \"M. Jansen\".");
      _lblSearchTip.ForeColor = Color.FromArgb(100, 100, 100);
      _lblSearchTip.SetBounds(cx, y, 330, 32); y += 40;

      _lblSignCap.Text = T("sig_rule_sign", "Zet dan deze handtekening");
      _lblSignCap.Font = _lblSearchCap.Font;
      _lblSignCap.SetBounds(cx, y, 330, 16); y += 20;
      _thumb.SetBounds(cx, y, 120, 60);
      _lblFile.SetBounds(cx + 128, y, 200, 32);
      _lblFile.AutoEllipsis = true;
      _btnOther.Text = T("sig_edit_other", "Andere kiezen…");
      _btnOther.SetBounds(cx + 128, y + 34, 140, 26);
      _btnOther.Click += (s, e) => PickSignature();
      y += 72;

      // The box stays hidden, but Load still loads its Checked value and Commit writes it back, so
      // the rule's Active flag passes through unchanged.
      _chkActive.Visible = false;                //Het aanzetten geeft de regel een set; dat maak je op het startscherm, waar zo'n set heet te zijn
      _lblActiveTip.UseMnemonic = false;
      _lblActiveTip.ForeColor = Color.FromArgb(90, 90, 90);
      // Its text depends on the rule's search and is set in Load.
      _lblActiveTip.SetBounds(cx, y, 330, 46); y += 54;

      _lblDocCap.Text = T("sig_rule_doc", "Voorbeeld: een document waarin die tekst staat");
      _lblDocCap.Font = _lblSearchCap.Font;
      _lblDocCap.SetBounds(cx, y, 330, 16); y += 20;
      _btnDoc.Text = T("sig_edit_sample_pick", "Document kiezen…");
      _btnDoc.SetBounds(cx, y, 140, 26);
      _btnDoc.Click += (s, e) => PickDoc();
      _lblDoc.SetBounds(cx + 148, y + 5, 180, 16);
      _lblDoc.AutoEllipsis = true;
      y += 32;

      _rijY = y;
      _btnHitPrev.Text = "◀"; _btnHitPrev.SetBounds(cx, y, 30, 24);
      // ShowHit clamps the index, so pressing the left arrow at the first hit stays on index 0.
      _btnHitPrev.Click += (s, e) => ShowHit(_hitIndex - 1);
      _lblHits.SetBounds(cx + 34, y + 4, 200, 16);
      _lblHits.AutoEllipsis = true;
      _lblHits.UseMnemonic = false;
      _btnHitNext.Text = "▶"; _btnHitNext.SetBounds(cx + 240, y, 30, 24);
      _btnHitNext.Click += (s, e) => ShowHit(_hitIndex + 1);
      y += 32;

      _lblTip.SetBounds(cx, y, 330, 64);
      _lblTip.ForeColor = Color.FromArgb(100, 100, 100);
      y += 68;

      _lblUitleg.UseMnemonic = false;
      _lblUitleg.Text = T("sig_rule_uitleg", "De plek wordt bij elke verwerking bepaald door de tekstherkenning: de handtekening volgt de gevonden tekst, waar die ook staat. Hier leg je twee dingen vast - hoe ver de handtekening van die tekst af staat, en hoe groot hij is. De grootte trek je aan een hoekje; de regel hierboven laat zien wat dat wordt in millimeters en in verhouding tot de pagina.");
      // Height is measured with the same width and the NoPrefix flag that matches UseMnemonic =
      // false, plus 8 px, and the next block starts below the label's bottom.
      _lblUitleg.SetBounds(cx, y, 330, TextRenderer.MeasureText(_lblUitleg.Text, Font, new Size(330, 2000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 8);
      _lblUitleg.ForeColor = Color.FromArgb(120, 120, 120);
      y = _lblUitleg.Bottom + 14;

      _lblFijn.Text = T("sig_rule_fijn", "Of geef het precies op:");
      _lblFijn.Font = _lblSearchCap.Font;
      _lblFijn.SetBounds(cx, y, 330, 16); y += 22;
      _lblUitlijn.Text = T("sig_rule_uitlijn", "begint bij");
      _lblUitlijn.SetBounds(cx, y + 3, 150, 16);
      _cmbUitlijn.DropDownStyle = ComboBoxStyle.DropDownList;
      _cmbUitlijn.SelectedIndexChanged += (s, e) => GetalGewijzigd();
      // Item order is the stored value: index 0, 1 and 2 go straight into the rule's Uitlijning.
      _cmbUitlijn.Items.AddRange(new object[] { T("sig_rule_uitlijn_links", "begin van de regel"), T("sig_rule_uitlijn_midden", "midden van de regel"), T("sig_rule_uitlijn_rechts", "einde van de regel") });
      _cmbUitlijn.SetBounds(cx + 170, y, 160, 21); y += 26;
      _lblRechts.Text = T("sig_rule_rechts", "naar rechts (mm)");
      _lblRechts.SetBounds(cx, y + 3, 150, 16);
      // Offsets in whole millimetres from -999 to 999; the size box below allows 1 to 400 percent.
      ZetGetal(_numRechts, -999, 999);
      _numRechts.SetBounds(cx + 170, y, 80, 21); y += 26;
      _lblOmlaag.Text = T("sig_rule_omlaag", "omlaag (mm)");
      _lblOmlaag.SetBounds(cx, y + 3, 150, 16);
      ZetGetal(_numOmlaag, -999, 999);
      _numOmlaag.SetBounds(cx + 170, y, 80, 21); y += 26;
      _lblGroot.Text = T("sig_rule_grootte", "grootte (%)");
      _lblGroot.SetBounds(cx, y + 3, 150, 16);
      ZetGetal(_numGroot, 1, 400);
      _numGroot.SetBounds(cx + 170, y, 80, 21); y += 26;

      _btnOk.Text = Suitestijl.Tekst("KNOP_OPSLAAN", "Opslaan");
      _btnOk.SetBounds(740, 642, 90, 28);
      _btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      _btnOk.Click += (s, e) => Commit();
      _btnCancel.Text = Suitestijl.Tekst("KNOP_ANNULEREN", "Annuleren");
      _btnCancel.SetBounds(838, 642, 90, 28);
      _btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      // Only Cancel closes by itself; the save button has no DialogResult, so Commit decides
      // whether the dialog closes.
      _btnCancel.DialogResult = DialogResult.Cancel;

      // Anchoring the right column Top|Right makes it follow the right edge while the sheet panel
      // stretches.
      foreach (Control c in new Control[] { _lblSearchCap, _txtSearch, _lblSearchTip,
        _lblSignCap, _thumb, _lblFile, _btnOther, _chkActive, _lblActiveTip,
        _lblDocCap, _btnDoc, _lblDoc, _btnHitPrev, _lblHits, _btnHitNext, _lblTip,
        _lblUitleg, _lblFijn, _lblUitlijn, _cmbUitlijn, _lblRechts, _numRechts, _lblOmlaag, _numOmlaag,
        _lblGroot, _numGroot })
      { c.Anchor = AnchorStyles.Top | AnchorStyles.Right; }

      Controls.AddRange(new Control[] { _lblSearchCap, _txtSearch, _lblSearchTip,
        _lblSignCap, _thumb, _lblFile, _btnOther, _chkActive, _lblActiveTip,
        _lblDocCap, _btnDoc, _lblDoc, _btnHitPrev, _lblHits, _btnHitNext, _lblTip,
        _lblUitleg, _lblFijn, _lblUitlijn, _cmbUitlijn, _lblRechts, _numRechts, _lblOmlaag, _numOmlaag,
        _lblGroot, _numGroot });
      Controls.AddRange(new Control[] { _host, _btnOk, _btnCancel });
      CancelButton = _btnCancel;

      Load += RuleEditorDialog_Load;
      // The timer and the renderer are released when the form closes.
      FormClosed += (s, e) => { _typTimer.Dispose(); if (_render != null) { _render.Dispose(); } };
    }

    /// <summary>
    /// The order matters: the numbers are filled under the _vullen guard, and the renderer exists
    /// before Rescan reaches ShowHit. TextChanged is hooked only after the initial text is set, so
    /// loading does not start the timer.
    /// </summary>
    private void RuleEditorDialog_Load(object sender, EventArgs e)
    {
      VulGetallen();
      _render = new SignatureRender();
      _txtSearch.Text = _rule.Search ?? "";
      _chkActive.Checked = _rule.Active;
      _lblActiveTip.Text = string.IsNullOrEmpty(_rule.Search)
        ? T("SIG_RULE_SET_NIEUW", "Een nieuwe regel zit nog in geen enkele handtekeningset. Vink hem op het startscherm aan in de set waarin hij moet meedoen.")
        : AutoSignForm.InSets(Setlid.Regel, _rule.Search) + ". " + T("SIG_RULE_SET_WAAR", "Aanvinken in een handtekeningset doe je op het startscherm.");
      ShowSignature();
      _doc = SignatureStore.GetSampleDoc();
      Rescan();
      _typTimer.Interval = 350;
      // The tick stops the timer itself, so each pause in typing gives a single rescan.
      _typTimer.Tick += (s, e2) => { _typTimer.Stop(); Rescan(); };
      // Every keystroke restarts the 350 ms wait.
      _txtSearch.TextChanged += (s, e2) => { _typTimer.Stop(); _typTimer.Start(); };
    }

    private void PickDoc()
    {
      using (OpenFileDialog dlg = new OpenFileDialog())
      {
        dlg.Title = T("sig_edit_sample_pick", "Document kiezen…");
        dlg.Filter = "PDF (*.pdf)|*.pdf";
        try
        {
          // The last folder is kept in the settings; errors while reading or writing it are
          // ignored and only lose the start folder.
          string d = FB.linivar("Signing", "SignPrevdir", "");
          if (d.Length > 0 && Directory.Exists(d)) { dlg.InitialDirectory = d; }
        }
        catch { }
        if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
        try { FB.winivar("Signing", "SignPrevdir", System.IO.Path.GetDirectoryName(dlg.FileName)); }
        catch { }
        _doc = dlg.FileName;
        // Stored as the sample document, which Load reads back the next time the dialog opens.
        SignatureStore.SetSampleDoc(_doc);
        Rescan();
      }
    }

    ///<summary>De zoektekst opschonen en opnieuw in het voorbeelddocument zoeken, met een losse kopie
    ///van de regel. Zonder treffers komt de reden in de rij met treffers.</summary>
    private void Rescan()
    {
      // Stopped first so a pending tick cannot start a second scan right after this one.
      _typTimer.Stop();
      // The rule's search is overwritten with the cleaned text on every rescan, before any save.
      _rule.Search = TextRuleStore.SafeSearch(_txtSearch.Text);
      if (_txtSearch.Text != _rule.Search)
      {
        int sel = _txtSearch.SelectionStart;
        // Setting Text fires TextChanged and queues one more rescan; that scan finds the text
        // already clean and does not change it again. The caret is kept, clamped to the shorter
        // text.
        _txtSearch.Text = _rule.Search;
        _txtSearch.SelectionStart = Math.Min(sel, _txtSearch.Text.Length);
      }
      _hits.Clear();
      _hitIndex = 0;
      _status = "";
      // Shows the file name, or the raw stored value if the path cannot be parsed.
      try { _lblDoc.Text = _doc.Length > 0 ? System.IO.Path.GetFileName(_doc) : ""; }
      catch { _lblDoc.Text = _doc; }
      if (_doc.Length > 0 && _rule.Search.Length > 0)
      {
        Cursor = Cursors.WaitCursor;
        try
        {
          // A fresh store holding one active copy of the rule, so the search tests only this rule
          // whatever its own Active flag or the other rules.
          Tekenopslag deOpslag = new Tekenopslag();
          Naamregel tijdelijk = new Naamregel();
          tijdelijk.Search = _rule.Search;
          tijdelijk.File = _rule.File;
          tijdelijk.Scale = _rule.Scale;
          tijdelijk.OffsetH = _rule.OffsetH;
          tijdelijk.OffsetV = _rule.OffsetV;
          tijdelijk.Uitlijning = _rule.Uitlijning;
          tijdelijk.Active = true;
          deOpslag.Regels.Add(tijdelijk);
          Zoekresultaat onderzoek = Stempelen.ZoekInBestand(_doc, deOpslag);
          // Near misses are kept out of the hit list, but the first one is kept for the
          // capital-letter message.
          _hits = onderzoek.Treffers.FindAll(h => h.Soort != TrefferSoort.RegelBijna);
          Treffer mislukt = onderzoek.Treffers.Find(h => h.Soort == TrefferSoort.RegelBijna);
          // Checked in order: a search error, then a near miss that differs only in case, then a
          // document without a text layer, then plain not found. The last three apply only when
          // there are no hits.
          if (onderzoek.Fout != null) { _status = onderzoek.Fout; }
          else if (_hits.Count == 0 && mislukt != null) { _status = string.Format(T("SIG_RULE_HOOFDLETTERS", "\"{0}\" staat in het document, maar de regel zoekt \"{1}\": hoofdletters tellen hier. Pas de zoektekst aan als dit dezelfde naam is."), mislukt.Code, _rule.Search); }
          else if (_hits.Count == 0 && !onderzoek.HeeftTekstlaag) { _status = T("sig_rule_notext2", "Dit document heeft geen tekstlaag (waarschijnlijk een scan); links zie je een nagebootste brief."); }
          else if (_hits.Count == 0) { _status = T("sig_rule_nohit2", "Deze tekst staat niet in het gekozen document; links zie je een nagebootste brief."); }
        }
        finally { Cursor = Cursors.Default; }
      }
      else if (_rule.Search.Length > 0)
      {
        // A search text but no document: only the simulated letter can be shown.
        _status = T("sig_rule_proef", "Nagebootste brief met je zoektekst. Kies een document om het op een echte brief te zien.");
      }
      // Always runs, even without hits, so the sheet, the label and the signature are redrawn.
      ShowHit(0);
    }

    ///<summary>Eén gevonden plek laten zien: het blad met die treffer, de gevonden tekst geel
    ///gemarkeerd, en de handtekening erop.</summary>
    private void ShowHit(int index)
    {
      bool heeftHits = _hits.Count > 0;
      // Clamps into the list: with 3 hits, index 5 becomes 2 and -1 becomes 0; with no hits both
      // give 0.
      if (index < 0) { index = 0; }
      if (index > _hits.Count - 1) { index = Math.Max(0, _hits.Count - 1); }
      _hitIndex = index;
      _btnHitPrev.Visible = _btnHitNext.Visible = heeftHits;
      _btnHitPrev.Enabled = _hitIndex > 0;
      _btnHitNext.Enabled = _hitIndex < _hits.Count - 1;
      if (heeftHits)
      {
        _lblHits.SetBounds(_btnHitPrev.Right + 4, _rijY + 4, 200, 16);
        _lblHits.ForeColor = SystemColors.ControlText;
        // Shown 1-based, with the page number of the current hit.
        _lblHits.Text = string.Format(T("sig_rule_hitof", "treffer {0} van {1} (pagina {2})"), _hitIndex + 1, _hits.Count, _hits[_hitIndex].Pagina);
      }
      else
      {
        //Zonder pijltjes krijgt de melding de hele rij, op twee regels
        _lblHits.SetBounds(_btnHitPrev.Left, _rijY - 2, 330, 30);
        _lblHits.ForeColor = Color.FromArgb(100, 100, 100);
        _lblHits.Text = _status;
      }
      // An empty status hides the label altogether.
      _lblHits.Visible = _lblHits.Text.Length > 0;
      Image page = null;
      Treffer hit;
      if (heeftHits)
      {
        hit = _hits[_hitIndex];
        if (_doc.Length > 0 && _render != null && _render.Available)
        {
          Cursor = Cursors.WaitCursor;
          // Rendered at 96 dpi; the real page size is taken from the renderer only when a page
          // came back.
          try { page = _render.RenderPage(_doc, hit.Pagina, 96); }
          finally { Cursor = Cursors.Default; }
          if (page != null) { _pageW = _render.PageWidth; _pageH = _render.PageHeight; }
        }
        //Kon de brief niet weergegeven worden: dan een leeg A4, met de plek alsnog erop
        if (page == null) { _pageW = 595.2756; _pageH = 841.8898; page = SignatureRender.BlankSheet(420, 594); }
        // Cleared so Huidig and UpdateReadout treat this as a real hit.
        _proef = null;
      }
      else
      {
        //Geen treffer: een nagebootste brief met de zoektekst
        _pageW = 595.2756; _pageH = 841.8898;
        _proef = Proeftreffer();
        hit = _proef;
        // With an empty search Proeftreffer returns null, so hit stays null and PlaceObject
        // centres the signature on a blank sheet.
        page = _proef != null ? Proefblad(_proef) : SignatureRender.BlankSheet(420, 594);
      }
      if (hit != null && page != null)
      {
        //De gevonden tekst geel op het blad: dan zie je meteen hoe ver de handtekening ervan af staat
        try
        {
          using (Graphics g = Graphics.FromImage(page))
          using (SolidBrush geel = new SolidBrush(Color.FromArgb(90, 255, 214, 0)))
          using (Pen rand = new Pen(Color.FromArgb(200, 200, 150, 0)))
          {
            // Hit coordinates are in points with y measured from the top; this turns them into
            // pixels. At 96 dpi an A4 page is about 794 px wide, so scalex is about 1.333.
            float scalex = (float)(page.Width / _pageW);
            float scaley = (float)(page.Height / _pageH);
            float x = (float)(hit.TekstLinks * scalex);
            float w = (float)((hit.TekstRechts - hit.TekstLinks) * scalex);
            float y = (float)(hit.TekstBoven * scaley);
            float h = (float)((hit.TekstOnder - hit.TekstBoven) * scaley);
            g.FillRectangle(geel, x, y, w, h);
            g.DrawRectangle(rand, x, y, w, h);
          }
        }
        catch { }
      }
      // The canvas moves to the new sheet before the old one is disposed, so it never draws a
      // disposed image.
      Image oud = _sheet; _sheet = page;
      _canvas.BackgroundImage = _sheet;
      if (oud != null) { oud.Dispose(); }
      LayoutSheet();
      PlaceObject(hit);
    }

    /// <summary>
    /// The real hit under the arrows, else the simulated hit, which can be null.
    /// </summary>
    private Treffer Huidig() { return _hits.Count > 0 ? _hits[_hitIndex] : _proef; }

    ///<summary>Een nagebootste treffer met de zoektekst op pagina 1, voor als er geen echte treffer
    ///is: dan zie je nog altijd waar de handtekening komt.</summary>
    private Treffer Proeftreffer()
    {
      // No search text means nothing to simulate.
      if (string.IsNullOrEmpty(_rule.Search)) { return null; }
      Treffer t = new Treffer();
      t.Pagina = 1;
      t.Soort = TrefferSoort.Regel;
      t.Regel = _rule;
      t.Tekst = _rule.Search;
      // On A4 the text starts at 595.28 / 8 ≈ 74.4 pt, its bottom sits at 80% of the height (≈
      // 673.5 pt) and its top 11 pt higher; the right edge stays at least 8 pt inside the page.
      t.TekstLinks = _pageW / 8d;
      t.TekstRechts = Math.Min(_pageW - 8d, t.TekstLinks + MeetPt(_rule.Search, ProefKorps));
      t.TekstOnder = _pageH * 0.80;
      t.TekstBoven = t.TekstOnder - ProefKorps;
      return t;
    }

    ///<summary>De breedte van de tekst in Arial bij de gegeven korpsgrootte; lukt meten niet, dan
    ///een schatting.</summary>
    private static double MeetPt(string tekst, double korps)
    {
      // The font is sized in pixels equal to korps, so the width comes back in the same unit as
      // korps; GenericTypographic leaves out GDI+ padding.
      try
      {
        using (Bitmap b = new Bitmap(1, 1))
        using (Graphics g = Graphics.FromImage(b))
        using (Font f = new Font("Arial", (float)korps, GraphicsUnit.Pixel))
        {
          SizeF m = g.MeasureString(tekst, f, int.MaxValue, StringFormat.GenericTypographic);
          return m.Width;
        }
      }
      catch { return tekst.Length * korps * 0.5d; }
    }

    ///<summary>Een wit blad in de verhouding van de pagina, met een grijs vlak erboven en de
    ///zoektekst op de plek van de nagebootste treffer.</summary>
    private Image Proefblad(Treffer t)
    {
      // Fixed width of 840 px with the page ratio: for A4 the height is 840 × 841.89 / 595.28 ≈
      // 1188 px.
      int breedte = 840;
      int hoogte = (int)Math.Round(breedte * _pageH / _pageW);
      Image brief = SignatureRender.BlankSheet(breedte, hoogte);
      if (brief == null) { return null; }
      try
      {
        // About 1.411 px per point on A4.
        float schaal = (float)(breedte / _pageW);        //Punten naar beeldpunten, in beide richtingen gelijk
        using (Graphics g = Graphics.FromImage(brief))
        using (SolidBrush vlak = new SolidBrush(Color.FromArgb(228, 231, 234)))
        using (SolidBrush inkt = new SolidBrush(Color.FromArgb(40, 40, 40)))
        using (Font f = new Font("Arial", (float)(ProefKorps * schaal), GraphicsUnit.Pixel))
        {
          g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
          float x0 = breedte / 8f;
          // The grey block starts 120 pt above the text. For A4: x0 = 105, width (840 − 210) / 4 =
          // 157.5 px, height max(2, 1188 / 90) = 13 px with integer division.
          float y0 = (float)((t.TekstBoven - 120d) * schaal);
          g.FillRectangle(Brushes.White, 0f, y0 - 24f, breedte, hoogte - y0 + 24f);
          g.FillRectangle(vlak, x0, y0, (breedte - 2f * x0) / 4f, (float)Math.Max(2, hoogte / 90));
          // Drawn at ProefKorps × schaal pixels, the same scale MeetPt used, so the highlight from
          // ShowHit matches the drawn text.
          g.DrawString(t.Tekst, f, inkt, (float)(t.TekstLinks * schaal), (float)(t.TekstBoven * schaal), StringFormat.GenericTypographic);
        }
      }
      catch { }
      // If drawing fails, the plain sheet is returned.
      return brief;
    }

    private void LayoutSheet() { LayoutSheet(_host, _canvas, _pageW, _pageH); }

    ///<summary>Het blad in het vak zo groot als past: de verhouding blijft wat hij is.</summary>
    internal static void LayoutSheet(Control host, Control canvas, double pageW, double pageH)
    {
      // For an inner size of 536 × 596 and ratio 0.7071: fitting the width needs 758 px of height,
      // which is more than 596, so the sheet becomes 421 × 596 and is centred. Below 40 px inside,
      // the canvas is left as it is.
      int pad = 12;
      int w = host.ClientSize.Width - 2 * pad;
      int h = host.ClientSize.Height - 2 * pad;
      if (w < 40 || h < 40) { return; }
      double aspect = pageW > 0 && pageH > 0 ? pageW / pageH : A4Aspect;
      int bw = w, bh = (int)Math.Round(w / aspect);
      if (bh > h) { bh = h; bw = (int)Math.Round(h * aspect); }
      canvas.SetBounds(host.ClientSize.Width / 2 - bw / 2, host.ClientSize.Height / 2 - bh / 2, bw, bh);
    }

    private void ShowSignature()
    {
      bool missend;
      // The file counts as missing when the path is empty, does not exist, or cannot be checked.
      try { missend = string.IsNullOrEmpty(_rule.File) || !File.Exists(_rule.File); } catch { missend = true; }
      _thumb.File = missend ? "" : _rule.File;
      _imgPxW = 1; _imgPxH = 1;
      // The bitmap is opened only to read its pixel size; on failure the size stays 1 × 1.
      if (!missend) { try { using (Bitmap im = new Bitmap(_rule.File)) { _imgPxW = Math.Max(1, im.Width); _imgPxH = Math.Max(1, im.Height); } } catch { } }
      string naam;
      try { naam = string.IsNullOrEmpty(_rule.File) ? "" : System.IO.Path.GetFileName(_rule.File); }
      catch { naam = _rule.File; }
      // Red with a missing-file note only when there is a name to show.
      _lblFile.Text = missend && naam.Length > 0 ? naam + "  (" + T("sig_lib_missing", "bestand ontbreekt!") + ")" : naam;
      _lblFile.ForeColor = missend && naam.Length > 0 ? Color.FromArgb(190, 50, 50) : Color.FromArgb(60, 60, 60);
    }

    private void PickSignature()
    {
      string maak = SignatureLibraryDialog.Choose(this, _rule.File);
      // Null means the library dialog was cancelled, and the rule stays as it is.
      if (maak == null) { return; }
      _rule.File = maak;
      ShowSignature();
      // Redraws the current hit so the placement uses the new image's pixel size.
      ShowHit(_hitIndex);
    }

    ///<summary>De handtekening waar hij nu staat in het vak, en de rekensom erbij in de kolom.</summary>
    private void PlaceObject(Treffer hit)
    {
      _gesleept = false;
      // A new overlay object on each call replaces the canvas's list.
      _obj = new ImageOverlayObject(_rule.File);
      int graad = _rule.Scale <= 0 ? 15 : _rule.Scale;
      // Without a hit the size is pixels × scale / 100 in points: 400 px at the default 15% gives
      // 60 pt.
      double w = _imgPxW * graad / 100d, hh = _imgPxH * graad / 100d;
      double x, y;
      if (hit != null)
      {
        // Position and size are read back from the hit after Stempelen.Positie has run on it.
        Stempelen.Positie(_rule, hit, _imgPxW, _imgPxH, _pageW, _pageH);
        x = hit.X;
        y = hit.Y;
        w = hit.Breedte;
        hh = hit.Hoogte;
      }
      else { x = (_pageW - w) / 2; y = _pageH * 0.75; }
      // Stored as fractions of the page, 0 to 1 on each axis.
      _obj.NormalizedBounds = new RectangleF((float)(x / _pageW), (float)(y / _pageH), (float)(w / _pageW), (float)(hh / _pageH));
      List<PdfOverlayObject> lijst = new List<PdfOverlayObject>();
      lijst.Add(_obj);
      _canvas.SetObjects(lijst);
      _canvas.Select(_obj);
      // _gesleept is false here, so a simulated hit shows the rule's own numbers.
      UpdateReadout();
    }

    private void ZetGetal(NumericUpDown n, int min, int max)
    {
      n.Minimum = min; n.Maximum = max; n.DecimalPlaces = 0;
      // Every change in a box goes through GetalGewijzigd, which VulGetallen silences with
      // _vullen.
      n.ValueChanged += (s, e) => GetalGewijzigd();
    }

    /// <summary>
    /// 72 pt per inch and 25.4 mm per inch: 10 mm becomes 28.35, rounded to 28 pt, and 28 pt back
    /// gives 9.88, rounded to 10 mm. Offsets typed here are stored in whole points.
    /// </summary>
    private static int PtNaarMm(double pt) { return (int)Math.Round(pt / 72.0 * 25.4); }
    private static int MmNaarPt(double mm) { return (int)Math.Round(mm / 25.4 * 72.0); }

    private void VulGetallen()
    {
      // The flag stops the ValueChanged handlers from writing back and re-placing; finally clears
      // it even if a setter throws.
      _vullen = true;
      try
      {
        // An alignment outside 0 to 2 is shown as 0.
        _cmbUitlijn.SelectedIndex = _rule.Uitlijning >= 0 && _rule.Uitlijning <= 2 ? _rule.Uitlijning : 0;
        _numRechts.Value = Klem(_numRechts, PtNaarMm(_rule.OffsetH));
        _numOmlaag.Value = Klem(_numOmlaag, PtNaarMm(_rule.OffsetV));
        _numGroot.Value = Klem(_numGroot, _rule.Scale <= 0 ? 15 : _rule.Scale);
      }
      finally { _vullen = false; }
    }

    ///<summary>Een getal binnen het bereik van het bakje houden: anders gooit NumericUpDown een
    ///uitzondering.</summary>
    private static decimal Klem(NumericUpDown n, int waarde)
    {
      // Example: an offset of 1200 mm shows as 999.
      if (waarde < n.Minimum) { return n.Minimum; }
      if (waarde > n.Maximum) { return n.Maximum; }
      return waarde;
    }

    private void GetalGewijzigd()
    {
      // Ignores changes made by VulGetallen itself.
      if (_vullen) { return; }
      _rule.Uitlijning = _cmbUitlijn.SelectedIndex < 0 ? 0 : _cmbUitlijn.SelectedIndex;
      _rule.OffsetH = MmNaarPt((double)_numRechts.Value);
      _rule.OffsetV = MmNaarPt((double)_numOmlaag.Value);
      _rule.Scale = (int)_numGroot.Value;
      // All four values go into the rule, and the signature is placed again from them.
      PlaceObject(Huidig());
      _canvas.Invalidate();
    }

    private void UpdateReadout()
    {
      // Also guards against manipulation events that arrive before the first placement.
      if (_obj == null) { return; }
      bool missend;
      try { missend = string.IsNullOrEmpty(_rule.File) || !File.Exists(_rule.File); } catch { missend = true; }
      if (missend)
      {
        _lblTip.Text = T("sig_rule_eerstkiezen", "Kies eerst een handtekening. Daarna ziet u hier hoe groot hij wordt, in millimeters en als deel van de pagina.");
        return;
      }
      Treffer hit = Huidig();
      if (hit == null)
      {
        //Geen gevonden plek: de grootte volgt uit de breedte van het vak, in procenten van de
        //pixels van de handtekening
        RectangleF n = _obj.NormalizedBounds;
        double breedte = n.Width * _pageW;
        // Without a hit the scale follows the box width: 0.1 of an A4 width is 59.5 pt, and for a
        // 400 px image that gives 14.9, shown as 15%. It is never below 1.
        int graad = (int)Math.Round(breedte / _imgPxW * 100);
        if (graad < 1) { graad = 1; }
        _rule.Scale = graad;
        VulGetallen();
        _lblTip.Text = string.Format(T("sig_rule_readout1", "Grootte {0}%: {1} mm breed, {2}% van de paginabreedte."),
          graad, (int)Math.Round(breedte / 72d * 25.4), (int)Math.Round(breedte / _pageW * 100));
        return;
      }
      int offH, offV, graad2;
      // A reference comparison against the simulated hit: until the simulated letter is dragged,
      // the rule's numbers are shown; otherwise they are computed from the box and written into
      // the rule.
      if (hit == (object)_proef && !_gesleept)
      {
        //Bij de nagebootste brief, nog niet gesleept: de getallen van de regel zelf
        offH = _rule.OffsetH;
        offV = _rule.OffsetV;
        graad2 = _rule.Scale <= 0 ? 15 : _rule.Scale;
      }
      else
      {
        Bereken(hit, out offH, out offV, out graad2);
        _rule.OffsetH = offH;
        _rule.OffsetV = offV;
        _rule.Scale = graad2;
        VulGetallen();
      }
      //De echte breedte volgt uit de graad en de pixels van de handtekening zelf
      double br = _imgPxW * graad2 / 100.0;
      int mm = (int)Math.Round(br / 72d * 25.4);
      int paginaPct = (int)Math.Round(br / _pageW * 100);
      _lblTip.Text = string.Format(T("sig_rule_readout2", "Ten opzichte van de gevonden tekst: {0} mm naar rechts, {1} mm omlaag.\nGrootte {2}%: {3} mm breed, {4}% van de paginabreedte."),
        (int)Math.Round(offH / 72d * 25.4), (int)Math.Round(offV / 72d * 25.4), graad2, mm, paginaPct);
    }

    ///<summary>De afstand en de grootte van de handtekening op de plek waar ze nu staat in het vak.
    ///Doorgeven aan Stempelen.OffsetUit zodat de formule niet tweemaal bestaat.</summary>
    private void Bereken(Treffer hit, out int offH, out int offV, out int schaal)
    {
      // The box is turned from page fractions into points; its height is not passed on.
      RectangleF n = _obj.NormalizedBounds;
      double x = n.X * _pageW;
      double y = n.Y * _pageH;
      double w = n.Width * _pageW;                //De breedte in punten van het blad: wat het vak meet
      Stempelen.OffsetUit(_rule, hit, x, y, w, _imgPxW, out offH, out offV, out schaal);
    }

    private void Commit()
    {
      string zoek = TextRuleStore.SafeSearch(_txtSearch.Text);
      // The search text is cleaned the same way as in Rescan before it is checked for being empty.
      if (zoek.Length == 0) { MessageBox.Show(this, T("sig_rule_nosearch", "Vul in welke tekst gezocht moet worden."), "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
      if (string.IsNullOrEmpty(_rule.File)) { MessageBox.Show(this, T("sig_edit_nofile", "Kies eerst een handtekening."), "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
      //Twee regels die alleen in hoofdletters verschillen mogen niet naast elkaar bestaan.
      string bestaat = TextRuleStore.BestaandeSchrijfwijze(zoek);
      // Any other rule whose search matches ignoring case blocks the save; renaming "Jansen" to
      // "JANSEN" still passes because it equals the opening search ignoring case.
      if (bestaat != null && !string.Equals(bestaat, _oudeZoek, StringComparison.OrdinalIgnoreCase))
      {
        MessageBox.Show(this, string.Format(T("SIG_RULE_BESTAAT", "Er is al een regel \"{0}\". Een regel zoekt hoofdlettergevoelig, maar twee regels die alleen in hoofdletters verschillen kunnen niet naast elkaar bestaan. Pas de bestaande regel aan."), bestaat), "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      _rule.Search = zoek;
      _rule.Active = _chkActive.Checked;
      Treffer hit = Huidig();
      // Offsets are recomputed from the box only for a real hit or for a simulated letter that was
      // dragged; otherwise the values from the number boxes stay.
      if (hit != null && _obj != null && (hit != _proef || _gesleept))
      {
        int offH, offV, graad;
        Bereken(hit, out offH, out offV, out graad);
        _rule.OffsetH = offH;
        _rule.OffsetV = offV;
        _rule.Scale = graad;
      }
      // Setting DialogResult closes the modal dialog and makes Edit return true.
      DialogResult = DialogResult.OK;
    }
  }
}
