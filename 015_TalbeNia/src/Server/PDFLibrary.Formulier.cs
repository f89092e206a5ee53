using TalbeNia.Cos;
using System;
using System.Collections.Generic;

namespace TalbeNia {
  public partial class PDFLibrary {
    // ---------- Velden lezen ----------
    public List<VeldInfo> Velden(int pagina) {
      var lijst = new List<VeldInfo>();
      if (_sel == null) return lijst;
      var doc = _sel.Doc;
      var pages = doc.Pages;
      // Pagina is 1-based. Out-of-range pages give an empty list.
      if (pagina < 1 || pagina > pages.Count) return lijst;
      var annots = doc.Resolve(pages[pagina - 1].Dict.Get("Annots")) as PdfArray;
      if (annots == null) return lijst;
      foreach (var item in annots.Items) {
        var r = item as PdfRef;
        var w = doc.Resolve(item) as PdfDict;
        // Only indirect widgets are listed, because an object number is needed to address them
        // later.
        if (r == null || w == null || NaamVan(w.Get("Subtype")) != "Widget") continue;
        var info = LeesVeld(w, r.Num);
        if (info == null) continue;
        info.Pagina = pagina;
        lijst.Add(info);
      }
      return lijst;
    }

    // Één veld op objectnummer, inclusief zijn pagina. Wordt na elke wijziging
    // opnieuw gelezen, zodat onze ogen zien wat er in het bestand zit.
    public VeldInfo Veld(int objNum) {
      var w = Widget(objNum);
      if (w == null) return null;
      var info = LeesVeld(w, objNum);
      if (info != null) info.Pagina = PaginaVanWidget(objNum, w);
      return info;
    }

    public bool ZetVeldWaarde(int objNum, string waarde) {
      var w = Widget(objNum);
      if (w == null) return false;
      var veld = VeldDict(w);
      var ft = NaamVan(Erf(w, "FT"));
      if (ft != "Tx" && ft != "Ch") return false;
      waarde = waarde ?? "";
      int maxLen = (int)Getal(Erf(w, "MaxLen"), 0);
      // MaxLen applies only to text fields. For example, MaxLen 5 turns "123456" into "12345". A
      // missing MaxLen reads as 0, which means no limit.
      if (ft == "Tx" && maxLen > 0 && waarde.Length > maxLen) waarde = waarde.Substring(0, maxLen);
      veld.Set("V", Tekst(waarde));
      // The multiline flag is set before the appearance is built, so the appearance can reflect
      // it.
      if (ft == "Tx") MeerregeligAlsHoog(w);
      // Every widget of the field gets the same new appearance.
      foreach (var aw in WidgetsVan(veld, w)) MaakTekstWeergave(aw, waarde);
      VerwijderXfa();
      RuimNeedAppearancesOp();
      return true;
    }

    public bool MaakFormFieldWeergave(int index) {
      var w = FieldDict(index);
      if (w == null) return false;
      MeerregeligAlsHoog(w);
      MaakTekstWeergave(w, WaardeTekst(Erf(w, "V")));
      // This returns false when no appearance stream came out of the build.
      if (!w.Has("AP")) return false;
      RuimNeedAppearancesOp();
      return true;
    }

    // NeedAppearances weghalen zodra elk widget een eigen weergave heeft.
    private void RuimNeedAppearancesOp() {
      if (_alleenWaarden) return;
      var acro = AcroForm(false);
      // NeedAppearances is removed only once every widget has an AP. Otherwise widgets without one
      // could lose their rendering.
      if (acro != null && acro.Has("NeedAppearances") && AlleWidgetsHebbenWeergave()) acro.Remove("NeedAppearances");
    }

    // Een tekstveld waarvan het vlak minstens drie regelhoogtes (lettergrootte)
    // hoog is, krijgt de meerregelig-vlag (Ff bit 13, waarde 4096).
    private void MeerregeligAlsHoog(PdfDict w) {
      if (_alleenWaarden) return;
      var rect = _sel.Doc.Resolve(w.Get("Rect")) as PdfArray;
      if (rect == null || rect.Count < 4) return;
      double hoogte = Math.Abs(Getal(rect.Items[3], 0) - Getal(rect.Items[1], 0));
      string font; double size; string kleur;
      LeesDA(w, out font, out size, out kleur);
      if (size <= 0) size = 12;
      // Example: at size 12 a rect 30 high is below 36, so the flag is not set. A size of 0 or
      // less is treated as 12.
      if (hoogte < 3 * size) return;            // vlak dat niet eens 3 regels toont — laat weg
      var veld = VeldDict(w);
      int ff = (int)Getal(Erf(w, "Ff"), 0);
      // If the flag is already set, the field is not rewritten. This avoids an extra changed
      // object.
      if ((ff & FfMeerregelig) != 0) return;
      // Ff is written on the field dictionary, not on the widget.
      veld.Set("Ff", new PdfNumber(ff | FfMeerregelig));
    }

    // Alle widgets hebben eigen AP-streams?
    private bool AlleWidgetsHebbenWeergave() {
      foreach (var page in _sel.Doc.Pages) {
        var annots = _sel.Doc.Resolve(page.Dict.Get("Annots")) as PdfArray;
        if (annots == null) continue;
        foreach (var item in annots.Items) {
          var w = _sel.Doc.Resolve(item) as PdfDict;
          if (w == null || NaamVan(w.Get("Subtype")) != "Widget") continue;
          if (!w.Has("AP")) return false;
        }
      }
      return true;
    }

    // Knop of keuzevakje aan/uit. De aan-naam komt uit de weergave van de widget;
    // elke widget van het veld krijgt daarna zijn toestand. Een radioknop is niet
    // uit te vinken.
    public bool ZetVeldAan(int objNum, bool aan) {
      var w = Widget(objNum);
      if (w == null || NaamVan(Erf(w, "FT")) != "Btn") return false;
      int ff = (int)Getal(Erf(w, "Ff"), 0);
      if ((ff & FfKnop) != 0) return false;             // pushbutton kent geen toestand
      var veld = VeldDict(w);
      var aanNaam = AanNaamVan(w);
      // Without an on-state name there is nothing to switch to.
      if (aanNaam == "") return false;
      if ((ff & FfRondje) != 0 && !aan) return false;   // radio: niet uit te vinken
      veld.Set("V", new PdfName(aan ? aanNaam : "Off"));
      foreach (var aw in WidgetsVan(veld, w)) {
        var n = AanNaamVan(aw);
        // A widget turns on only if its own on-name matches. Sibling radio widgets with other
        // names go to Off.
        aw.Set("AS", new PdfName(aan && n == aanNaam ? n : "Off"));
      }
      VerwijderXfa();
      return true;
    }

    // Geometrie van een formulierveld: het vlak (Rect) van de widget verzetten of
    // vergroten. Een vlak smaller of lager dan 1 punt wordt geweigerd. Tekst- en
    // keuzevelden krijgen daarna een nieuwe weergave.
    public bool ZetVeldVak(int objNum, double links, double onder, double rechts, double boven) {
      var w = Widget(objNum);
      if (w == null) return false;
      // The rect is rejected if it is narrower or lower than 1 point. This also rejects an
      // inverted rect.
      if (rechts - links < 1 || boven - onder < 1) return false;
      w.Set("Rect", new PdfArray(new double[] { links, onder, rechts, boven }));
      var ft = NaamVan(Erf(w, "FT"));
      if (ft == "Tx") MeerregeligAlsHoog(w);
      if (ft == "Tx" || ft == "Ch") MaakTekstWeergave(w, WaardeTekst(Erf(w, "V")));
      VerwijderXfa();
      RuimNeedAppearancesOp();
      return true;
    }

    // Verbergen: de Hidden-bit (waarde 2) van Widget.F. De veldstructuur blijft
    // ongemoeid.
    public bool VerbergVeld(int objNum, bool verborgen) {
      var w = Widget(objNum);
      if (w == null) return false;
      int f = (int)Getal(w.Get("F"), 0);
      // Only bit 2 is set or cleared; all other annotation flags are kept.
      f = verborgen ? f | 2 : f & ~2;
      w.Set("F", new PdfNumber(f));
      return true;
    }

    // Verwijderen: het widget verdwijnt uit de Annots van elke pagina, en elke
    // ouder die dan geen kinderen meer heeft, gaat mee. De bovenste verwijderde
    // knoop verdwijnt uit het formulier. Een ouder blijft zolang er nog een kind leeft.
    public bool VerwijderVeld(int objNum) {
      var doc = _sel?.Doc;
      var w = Widget(objNum);
      if (doc == null || w == null) return false;
      // The structure element is removed while the widget's StructParent can still be read.
      OntTagVeld(w);
      foreach (var page in doc.Pages) {
        var annots = doc.Resolve(page.Dict.Get("Annots")) as PdfArray;
        // Every reference to this widget is removed from every page, not only from its own page.
        if (annots != null) annots.Items.RemoveAll(o => o is PdfRef r && r.Num == objNum);
      }
      int kind = objNum;
      var kindDict = w;
      // The walk up Parent links is capped at 32 levels, so a cyclic Parent chain cannot loop
      // forever.
      for (int diepte = 0; diepte < 32; diepte++) {
        var parentRef = kindDict.Get("Parent") as PdfRef;
        var parent = parentRef != null ? doc.ResolveDict(parentRef) : null;
        // When there is no further parent, this node is the topmost one removed, so it is dropped
        // from Fields and CO.
        if (parent == null) { VerwijderUitFormulier(kind); break; }
        var kids = doc.Resolve(parent.Get("Kids")) as PdfArray;
        if (kids != null) kids.Items.RemoveAll(o => o is PdfRef r && r.Num == kind);
        // A parent that still has kids stays, and the walk stops there.
        if (kids != null && kids.Count > 0) break;   // de ouder leeft nog
        kind = parentRef.Num; kindDict = parent;
      }
      doc.Objects.Remove(objNum);
      VerwijderXfa();
      return true;
    }

    // Een veld uit /Fields en /CO van het formulier halen.
    private void VerwijderUitFormulier(int num) {
      var acro = AcroForm(false);
      if (acro == null) return;
      foreach (var nm in new[] { "Fields", "CO" }) {
        var arr = _sel.Doc.Resolve(acro.Get(nm)) as PdfArray;
        if (arr != null) arr.Items.RemoveAll(o => o is PdfRef r && r.Num == num);
      }
    }

    // Alle waarden terug naar hun uitgangswaarde (/DV, anders leeg of Off) en elk
    // widget terug naar zijn uitgangstoestand. Handtekeningvelden, alleen-lezen
    // velden en drukknoppen blijven staan. Geeft het aantal teruggezette velden;
    // widgets die hetzelfde veld delen tellen één keer.
    public int LeegVelden() {
      if (_sel == null) return 0;
      int teller = 0;
      var gezien = new HashSet<PdfDict>();
      foreach (var page in _sel.Doc.Pages) {
        var annots = _sel.Doc.Resolve(page.Dict.Get("Annots")) as PdfArray;
        if (annots == null) continue;
        foreach (var item in annots.Items) {
          var w = _sel.Doc.Resolve(item) as PdfDict;
          if (w == null || NaamVan(w.Get("Subtype")) != "Widget") continue;
          var ft = NaamVan(Erf(w, "FT"));
          int ff = (int)Getal(Erf(w, "Ff"), 0);
          if (ft == "") continue;                              // zonder FT geen veld
          if (ft == "Sig") continue;                           // handtekeningveld
          // ReadOnly is Ff bit 1, which has the value 1.
          if ((ff & 1 << 0) != 0) continue;                    // ReadOnly (Ff bit 1)
          var veldDict = VeldDict(w);                          // het veld zelf, of de samengestelde groep
          var dv = Erf(w, "DV");                               // /DV, de uitgangswaarde

          if (ft == "Btn") {
            if ((ff & FfKnop) != 0) continue;                  // pushbutton: geen toestand
            // Terug naar DV; zonder DV naar Off.
            string dvNaam = dv is PdfName dn ? dn.Value : "Off";
            veldDict.Set("V", new PdfName(dvNaam));
            // The widget shows on only when its on-name equals the default value. Otherwise it
            // shows Off.
            w.Set("AS", new PdfName(AanNaamVan(w) == dvNaam ? dvNaam : "Off"));
          } else if (ft == "Tx" || ft == "Ch") {
            string tekst = dv != null ? WaardeTekst(dv) : "";
            veldDict.Set("V", Tekst(tekst));
            MaakTekstWeergave(w, tekst);
          } else continue;
          // Counting by field dictionary means widgets that share one field add one to the count,
          // not several.
          if (gezien.Add(veldDict)) teller++;
        }
      }
      // XFA and NeedAppearances are touched only when at least one field was reset.
      if (teller > 0) { VerwijderXfa(); RuimNeedAppearancesOp(); }
      return teller;
    }

    // ---------- XFA ----------
    // /AcroForm/XFA: een XML-formulier naast AcroForm. Zonder AcroForm-velden is er
    // niets in te vullen.
    public bool HeeftXfa() {
      var acro = _sel != null ? AcroForm(false) : null;
      return acro != null && acro.Has("XFA");
    }

    public bool XfaZonderVelden() {
      if (!HeeftXfa()) return false;
      var fields = _sel.Doc.Resolve(AcroForm(false).Get("Fields")) as PdfArray;
      // XFA with a missing or empty Fields array means no AcroForm fields exist to fill.
      return fields == null || fields.Count == 0;
    }

    // Na een wijziging is het XFA-formulier verouderd; het gaat weg, samen met
    // NeedsRendering in de catalogus.
    private void VerwijderXfa() {
      if (_alleenWaarden) return;
      var acro = AcroForm(false);
      if (acro == null) return;
      acro.Remove("XFA");
      var catalog = _sel.Doc.Catalog;
      if (catalog != null) catalog.Remove("NeedsRendering");
    }

    /// <summary>
    /// Vult velden in als incrementele update: de gewijzigde objecten en een nieuwe
    /// cross-reference worden achter het ongewijzigde bestand gezet, zodat bestaande
    /// handtekeningen hun bytebereik houden.
    /// </summary>
    /// <param name="origineel">Het bestand, ongeroerd.</param>
    /// <param name="wachtwoord">Het wachtwoord van het bestand ('' = geen).</param>
    /// <param name="wijzigingen">De te vullen velden met hun waarde.</param>
    /// <param name="reden">Bij een mislukking: waarom niet.</param>
    /// <returns>
    /// Het bestand met de aanvulling, het origineel als er niets wijzigde, of
    /// <c>null</c> bij een mislukking.
    /// </returns>
    public static byte[] VeldenIncrementeel(byte[] origineel, string wachtwoord,
        IList<VeldWaarde> wijzigingen, out string reden) {
      reden = "";
      PdfDocument doc;
      // A null password is treated as an empty string.
      try { doc = PdfDocument.Load(origineel, wachtwoord ?? ""); }
      catch (Exception ex) { reden = "laden: " + ex.Message; return null; }
      var lib = new PDFLibrary();
      lib._sel = new Slot { Id = lib._nextId++, Doc = doc };
      lib._docs.Add(lib._sel);
      // In values-only mode the multiline flag, XFA removal and NeedAppearances cleanup all return
      // early. Only values and appearances change, which keeps the appended section small.
      lib._alleenWaarden = true;
      var crypto = doc.WasEncrypted ? doc.SourceCrypto : null;
      var encRef = doc.WasEncrypted ? doc.BronEncrypt : null;
      // An encrypted file needs both the crypto and the Encrypt reference. Without them the
      // appended objects and trailer could not be written consistently.
      if (doc.WasEncrypted && (crypto == null || encRef == null)) { reden = "versleuteling niet te herleiden"; return null; }

      // De oorspronkelijke byte-voorstelling per object, om wijzigingen te herkennen.
      var originelen = new Dictionary<int, byte[]>();
      int maxNum = 0;
      // This snapshot must be taken before any setter runs. Otherwise changed objects would
      // compare equal to themselves.
      foreach (var kv in doc.Objects) { originelen[kv.Key] = PdfWriter.EncodeValue(kv.Value); maxNum = Math.Max(maxNum, kv.Key); }

      // Het eigenlijke werk: dezelfde zetters als de gebruikersinterface.
      foreach (var w in wijzigingen) {
        // Volgnummer picks one of several widgets that share a field name. A single failed lookup
        // aborts the whole update.
        int num = lib.VeldNummerOpNaam(w.Naam, w.Volgnummer);
        if (num == 0) { reden = "veld niet gevonden: " + w.Naam; return null; }
        bool ok = w.IsKnop ? lib.ZetVeldAan(num, w.Aan) : lib.ZetVeldWaarde(num, w.Waarde);
        if (!ok) { reden = "veld niet te wijzigen: " + w.Naam; return null; }
      }

      var aanvulling = new SortedDictionary<int, byte[]>();
      var aanvGens = new Dictionary<int, int>();
      foreach (var kv in doc.Objects) {
        // Objects that now resolve to PdfNull are not written. Their earlier version stays in the
        // original bytes.
        if (kv.Value is PdfNull) continue;                          // verdwenen object — niet uitschrijven
        var nieuw = PdfWriter.EncodeValue(kv.Value);
        byte[] oud;
        // An object is rewritten only when its encoded bytes differ from the encoding taken before
        // the edits. Unchanged objects stay only in the original part of the file.
        if (originelen.TryGetValue(kv.Key, out oud) && oud.Length == nieuw.Length && System.Linq.Enumerable.SequenceEqual(oud, nieuw)) continue;
        // Existing objects keep their old generation number, so the new xref entry replaces the
        // earlier one. Objects that were not in the original get generation 0.
        int gen; int genOud = doc.Gens.TryGetValue(kv.Key, out gen) && originelen.ContainsKey(kv.Key) ? gen : 0;
        aanvGens[kv.Key] = genOud;
        // The object is encrypted again with the source crypto, using its own number and
        // generation. In an encrypted file each object's key depends on that pair, so the same
        // pair must go into the xref.
        aanvulling[kv.Key] = PdfWriter.EncodeValue(kv.Value, crypto, kv.Key, genOud);
        maxNum = Math.Max(maxNum, kv.Key);
      }
      // When no edit changed any bytes, the same input array is returned unchanged.
      if (aanvulling.Count == 0) return origineel;

      // The original startxref becomes the previous-xref link of the new section, so readers still
      // reach all older objects.
      long vorigeXref = TalbeNia.Signing.IncrementalWriter.FindStartxref(origineel);
      var rootRef = doc.Trailer.Get("Root") as PdfRef;
      if (rootRef == null) { reden = "geen /Root"; return null; }

      using (var ms = new System.IO.MemoryStream()) {
        ms.Write(origineel, 0, origineel.Length);
        // A newline is added if needed, so the first appended object starts on its own line.
        if (origineel.Length == 0 || origineel[origineel.Length - 1] != (byte)'\n') ms.WriteByte((byte)'\n');
        var nieuweOffsets = new SortedDictionary<int, long>();
        foreach (var kv in aanvulling) {
          // The offset is recorded before the object is written. That offset is the one the new
          // xref entry must point to.
          nieuweOffsets[kv.Key] = ms.Position;
          TalbeNia.Signing.IncrementalWriter.WriteObject(ms, kv.Key, aanvGens[kv.Key], kv.Value);
        }
        long xrefAanvang = ms.Position;
        // The xref size is one past the highest object number. For example, if the highest object
        // is 57, the size is 58. The trailer ID and Encrypt reference are carried over so the file
        // keeps decrypting.
        TalbeNia.Signing.IncrementalWriter.WriteXref(ms, nieuweOffsets, aanvGens, rootRef.Num, vorigeXref, maxNum + 1, xrefAanvang, doc.Trailer.Get("ID"), encRef);
        return ms.ToArray();
      }
    }

    // Het objectnummer van het formulierveld met deze naam, het zoveelste
    // (volgnummer, vanaf 0) in paginavolgorde. 0 als er niets is.
    private int VeldNummerOpNaam(string naam, int volgnummer) {
      int idx = 0;
      for (int p = 1; p <= _sel.Doc.Pages.Count; p++) {
        foreach (var v in Velden(p)) {
          // Only widgets with a matching name advance idx. For example, volgnummer 2 returns the
          // third widget named that way.
          if (v.Naam == naam) { if (idx++ == volgnummer) return v.ObjNum; }
        }
      }
      return 0;
    }

    // ---------- Wettelijke en technische toestand ----------
    // MDP-niveau (Modification Detection and Prevention): 1 geen wijzigingen,
    // 2 invullen + ondertekenen, 3 ook annoteren. Zonder Perms/DocMDP: 0; zonder P: 2.
    public int DocMdpNiveau() {
      if (_sel == null) return 0;
      var doc = _sel.Doc;
      var catalog = doc.Catalog;
      var perms = catalog != null ? doc.ResolveDict(catalog.Get("Perms")) : null;
      var mdp = perms != null ? doc.ResolveDict(perms.Get("DocMDP")) : null;
      if (mdp == null) return 0;
      var refs = doc.Resolve(mdp.Get("Reference")) as PdfArray;
      if (refs != null) {
        foreach (var item in refs.Items) {
          var r = doc.ResolveDict(item);
          if (r == null || NaamVan(r.Get("TransformMethod")) != "DocMDP") continue;
          var tp = doc.ResolveDict(r.Get("TransformParams"));
          // Only the first DocMDP reference counts. If P is missing, the level is 2.
          return tp != null ? (int)Getal(doc.Resolve(tp.Get("P")), 2) : 2;
        }
      }
      return 2;
    }

    // Veld afgedekt door de /Lock van een ondertekend handtekeningveld?
    public bool VeldVergrendeld(string naam) {
      if (_sel == null) return false;
      var doc = _sel.Doc;
      foreach (var page in doc.Pages) {
        var annots = doc.Resolve(page.Dict.Get("Annots")) as PdfArray;
        if (annots == null) continue;
        foreach (var item in annots.Items) {
          var w = doc.Resolve(item) as PdfDict;
          // Only signature fields that are signed (that have a V) can lock other fields.
          if (w == null || NaamVan(Erf(w, "FT")) != "Sig" || Erf(w, "V") == null) continue;
          var l = doc.ResolveDict(Erf(w, "Lock"));
          if (l == null) continue;
          string act = NaamVan(l.Get("Action"));
          if (act == "All") return true;
          var fields = doc.Resolve(l.Get("Fields")) as PdfArray;
          bool lijst = fields != null && System.Linq.Enumerable.Any(fields.Items, x => WaardeTekst(x) == naam);
          if (act == "Include" && lijst) return true;
          // With Exclude, every field not in the list is locked.
          if (act == "Exclude" && !lijst) return true;
        }
      }
      return false;
    }

    // ---------- Toegankelijkheidsboom ----------
    private PdfDict StructuurBoom() {
      var catalog = _sel.Doc.Catalog;
      if (catalog == null) return null;
      return _sel.Doc.ResolveDict(catalog.Get("StructTreeRoot"));
    }

    // Een widget op de toegankelijkheidsboom hangen: een /Form-StructElem met een
    // OBJR-verwijzing, een ingang in de ParentTree, StructParent op de widget en
    // /Tabs/S op de pagina. Ouder: het eerste StructElem onder de boomwortel;
    // zonder dat de boomwortel zelf.
    private void TagVeld(PdfDict w, int wNum, PdfPage p, string label) {
      var doc = _sel.Doc;
      var structTreeRoot = StructuurBoom();
      if (structTreeRoot == null) return;
      var k = structTreeRoot.Get("K");
      var kd = doc.Resolve(k);
      PdfRef parentRef = null;
      PdfDict parent = structTreeRoot;
      // A single referenced StructElem in K becomes the parent. With an array, the first entry is
      // used, but only when it is an indirect dictionary.
      if (kd is PdfDict && k is PdfRef) { parentRef = (PdfRef)k; parent = (PdfDict)kd; }
      else if (kd is PdfArray && ((PdfArray)kd).Count > 0 && ((PdfArray)kd).Items[0] is PdfRef && doc.ResolveDict(((PdfArray)kd).Items[0]) != null) {
        parentRef = (PdfRef)((PdfArray)kd).Items[0]; parent = doc.ResolveDict(parentRef);
      }
      // The fallback parent is the tree root. Its P must be an indirect reference, so without one
      // no tag is made.
      if (parentRef == null) { var rootRef = _sel.Doc.Catalog.Get("StructTreeRoot") as PdfRef; if (rootRef == null) return; parentRef = rootRef; }

      var objr = new PdfDict();
      objr.Set("Type", new PdfName("OBJR")); objr.Set("Obj", new PdfRef(wNum, 0)); objr.Set("Pg", new PdfRef(p.ObjNum, 0));
      var el = new PdfDict();
      el.Set("Type", new PdfName("StructElem")); el.Set("S", new PdfName("Form")); el.Set("P", parentRef);
      el.Set("Pg", new PdfRef(p.ObjNum, 0)); el.Set("K", objr);
      if (!string.IsNullOrEmpty(label)) el.Set("Alt", Tekst(label));
      int elNum = doc.AddObject(el);
      var pk = parent.Get("K");
      var pkArr = doc.Resolve(pk) as PdfArray;
      // A non-array K is wrapped in a new array that keeps the existing child, so appending does
      // not replace it.
      if (pkArr == null) { pkArr = new PdfArray(); if (pk != null) pkArr.Add(pk); parent.Set("K", pkArr); }
      pkArr.Add(new PdfRef(elNum, 0));

      // Sleutel in de ParentTree: ParentTreeNextKey, anders de hoogste bestaande plus één
      int key = (int)Getal(doc.Resolve(structTreeRoot.Get("ParentTreeNextKey")), -1);
      var parentTreeDict = doc.ResolveDict(structTreeRoot.Get("ParentTree"));
      if (parentTreeDict == null) { parentTreeDict = new PdfDict(); parentTreeDict.Set("Nums", new PdfArray()); structTreeRoot.Set("ParentTree", parentTreeDict); }
      var leaf = LaatsteNumsBlad(parentTreeDict);
      var nums = doc.Resolve(leaf.Get("Nums")) as PdfArray;
      if (nums == null) { nums = new PdfArray(); leaf.Set("Nums", nums); }
      // Example: if existing keys are 0 to 4, the new key is 5.
      if (key < 0) key = HoogsteSleutel(parentTreeDict) + 1;
      nums.Add(new PdfNumber(key)); nums.Add(new PdfRef(elNum, 0));
      var kl = doc.Resolve(leaf.Get("Limits")) as PdfArray;
      // Only the upper limit of the last leaf is raised. The new key is appended at the end of
      // that leaf.
      if (kl != null && kl.Count == 2) kl.Items[1] = new PdfNumber(key);
      // The next tag starts after this key, so keys are not reused.
      structTreeRoot.Set("ParentTreeNextKey", new PdfNumber(key + 1));
      w.Set("StructParent", new PdfNumber(key));
      // Tabs S makes the page's tab order follow the structure tree.
      p.Dict.Set("Tabs", new PdfName("S"));
    }

    // Het laatste blad van de getallenboom: steeds het laatste kind volgen.
    private PdfDict LaatsteNumsBlad(PdfDict node) {
      // The descent is capped at 32 levels to guard against cyclic Kids.
      for (int d = 0; d < 32; d++) {
        var kids = _sel.Doc.Resolve(node.Get("Kids")) as PdfArray;
        if (kids == null || kids.Count == 0) return node;
        var kid = _sel.Doc.ResolveDict(kids.Items[kids.Count - 1]);
        if (kid == null) return node;
        node = kid;
      }
      return node;
    }

    private int HoogsteSleutel(PdfDict node) {
      int m = -1;
      var nums = _sel.Doc.Resolve(node.Get("Nums")) as PdfArray;
      // Nums holds key/value pairs. A trailing unpaired item is ignored.
      if (nums != null) for (int i = 0; i + 1 < nums.Count; i += 2) m = Math.Max(m, (int)Getal(nums.Items[i], -1));
      var kids = _sel.Doc.Resolve(node.Get("Kids")) as PdfArray;
      if (kids != null) foreach (var k in kids.Items) { var d = _sel.Doc.ResolveDict(k); if (d != null) m = Math.Max(m, HoogsteSleutel(d)); }
      return m;
    }

    // De ParentTree-ingang van de widget, zijn StructElem en de verwijzing daarnaar
    // in de ouder verwijderen.
    private void OntTagVeld(PdfDict w) {
      var doc = _sel.Doc;
      var structTreeRoot = StructuurBoom();
      if (structTreeRoot == null || !w.Has("StructParent")) return;
      int structParent = (int)Getal(w.Get("StructParent"), -1);
      var parentTreeDict = doc.ResolveDict(structTreeRoot.Get("ParentTree"));
      if (parentTreeDict == null || structParent < 0) return;
      var elRef = VerwijderUitNums(parentTreeDict, structParent);
      var el = elRef != null ? doc.ResolveDict(elRef) : null;
      if (el == null) return;
      var parent = doc.ResolveDict(el.Get("P"));
      if (parent != null) {
        var pk = parent.Get("K");
        var pkArr = doc.Resolve(pk) as PdfArray;
        if (pkArr != null) pkArr.Items.RemoveAll(o => o is PdfRef r && r.Num == elRef.Num);
        else if (pk is PdfRef r0 && r0.Num == elRef.Num) parent.Remove("K");
      }
      doc.Objects.Remove(elRef.Num);
    }

    // De ingang met deze sleutel uit de /Nums-arrays van de boom halen; geeft de verwijzing terug
    private PdfRef VerwijderUitNums(PdfDict node, int key) {
      var nums = _sel.Doc.Resolve(node.Get("Nums")) as PdfArray;
      if (nums != null) {
        for (int i = 0; i + 1 < nums.Count; i += 2) {
          // The key and its value are removed together, so the pairs stay aligned.
          if ((int)Getal(nums.Items[i], -1) == key) { var r = nums.Items[i + 1] as PdfRef; nums.Items.RemoveRange(i, 2); return r; }
        }
      }
      var kids = _sel.Doc.Resolve(node.Get("Kids")) as PdfArray;
      if (kids != null) foreach (var k in kids.Items) { var d = _sel.Doc.ResolveDict(k); var r = d != null ? VerwijderUitNums(d, key) : null; if (r != null) return r; }
      return null;
    }
  }
}
