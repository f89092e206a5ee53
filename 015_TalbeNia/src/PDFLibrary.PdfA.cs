/*
 * Adds PDF/A conversion and claim checks, page rendering, permission and encryption handling, text
 * extraction and text removal to PDFLibrary, all working on the selected document _sel.Doc.
 * Methods that read, serialize or convert page content call FlushDrawing first, so pending drawing
 * is in the document before it is used. SetPDFAMode, MakePdfA and BewaakPdfAClaim share
 * PdfABijlagenBeleid, LastPdfAReport and LastPdfAResult. Extracted TextRun lists go through
 * VoegAaneen and become either formatted strings or numbered text-block lists kept in _textLists
 * until ReleaseTextBlocks. RemovePageText rewrites string tokens in the page and its Form
 * XObjects, using the per-character source bytes the extractor reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using TalbeNia.Cos;
using TalbeNia.PdfA;
using TalbeNia.TextExtract;

namespace TalbeNia
{
    public partial class PDFLibrary
    {
        // ================= PDF/A =================
        /// <summary>Bijlagenamen (embedded files + attachment-annoties) in de actuele PDF.</summary>
        public System.Collections.Generic.List<string> PdfABijlageNamen()
        {
            // Any exception from the converter gives an empty list, so callers never see a failure
            // here.
            try { return TalbeNia.PdfA.PdfA2Converter.BijlageNamen(_sel.Doc); }
            catch (System.Exception) { return new System.Collections.Generic.List<string>(); }
        }

        /// <summary>Zet het PDF/A-niveau van het document; modus 0 verwijdert de
        /// PDF/A-metadata.</summary>
        public int SetPDFAMode(int newMode)
        {
            int part;
            string conf;
            // Maps the mode code to a part and conformance letter: 1 and 2 give 1B, 201 gives 2B,
            // 202 gives 2U, 301 and 302 give 3B, 303 gives 3U; any other code except 0 returns 0
            // without touching the document.
            switch (newMode)
            {
                case 1:
                case 2:
                    part = 1; conf = "B"; break;
                case 201:
                    part = 2; conf = "B"; break;
                case 202:
                    part = 2; conf = "U"; break;
                case 301:
                case 302:
                    part = 3; conf = "B"; break;
                case 303:
                    part = 3; conf = "U"; break;
                // Mode 0 strips the Metadata entry and clears the report, but leaves
                // LastPdfAResult as it was.
                case 0:
                {
                    VerwijderPdfAMetadata();
                    LastPdfAReport = "";
                    return 1;
                }
                default:
                    return 0;
            }
            // The return value mirrors PdfAResultaat.Gelukt; the details stay in LastPdfAReport
            // and LastPdfAResult.
            PdfAResultaat res = MakePdfA(part, conf);
            return res.Gelukt ? 1 : 0;
        }

        /// <summary>Verwijder de XMP-metadata uit de catalogus.</summary>
        private void VerwijderPdfAMetadata()
        {
            // Only the catalog's Metadata key is removed; a document without a catalog is left as
            // is.
            var cat = _sel.Doc.Catalog;
            if (cat != null) cat.Remove("Metadata");
        }

        /// <summary>Uitkomst van de laatste controle van de PDF/A-claim vóór opslag.</summary>
        public TalbeNia.PdfA.PdfAOpslagUitkomst LastPdfAOpslag { get; private set; }

        /// <summary>
        /// Controleert een bestaande PDF/A-claim vóór opslag: bij versleuteling of een
        /// mislukte herconversie wordt de claim (XMP-metadata) verwijderd, anders wordt
        /// het document opnieuw naar het geclaimde niveau omgezet.
        /// </summary>
        private void BewaakPdfAClaim()
        {
            // Reset first, so when the document makes no claim LastPdfAOpslag stays null and
            // callers can tell that no check ran.
            LastPdfAOpslag = null;
            if (!HeeftPdfAClaim()) return;

            var u = new TalbeNia.PdfA.PdfAOpslagUitkomst();
            LastPdfAOpslag = u;
            // Records the claimed level before anything changes; a claim that cannot be parsed
            // leaves part 0 and conformance null.
            ClaimNiveau(out u.PartVoor, out u.ConformanceVoor);

            try
            {
                // An encrypted save drops the claim without trying a conversion.
                if (_sel.Doc.VersleuteltBijOpslaan)
                {
                    VerwijderPdfAMetadata();          // geen PDF/A-claim onder versleuteling
                    u.ClaimVervallen = true; u.Reden = "pdfa_claim_removed_encryption";
                    return;
                }
                // The caller's attachment policy is saved, forced to Behouden for the reconversion
                // and restored in finally, so rechecking a claim keeps attachments and the
                // caller's setting survives an exception.
                var bijlagen = PdfABijlagenBeleid;
                TalbeNia.PdfA.PdfAResultaat r;
                try
                {
                    PdfABijlagenBeleid = TalbeNia.PdfA.PdfABijlagen.Behouden;
                    // Falls back to part 2 and conformance B for missing values; for example, a
                    // claim with part 3 and no readable conformance is converted as 3B.
                    r = MakePdfA(u.PartVoor > 0 ? u.PartVoor : 2, u.ConformanceVoor ?? "B");
                }
                finally { PdfABijlagenBeleid = bijlagen; }
                u.Controle = r;
                // On success the level actually reached is recorded next to the claimed one.
                if (r.Gelukt) { u.PartNa = r.Part; u.ConformanceNa = r.Conformance; return; }

                // Mislukte conversie: geen onjuiste claim achterlaten.
                VerwijderPdfAMetadata();
                u.ClaimVervallen = true; u.Reden = "pdfa_claim_removed_failed";
            }
            catch (System.Exception)
            {
                // Removing the metadata is itself guarded so this handler cannot throw; the
                // outcome is marked as failed either way.
                try { VerwijderPdfAMetadata(); } catch (System.Exception) { }
                u.ClaimVervallen = true; u.Reden = "pdfa_claim_removed_failed";
            }
        }

        /// <summary>Leest part en conformance uit de huidige XMP-claim.</summary>
        private void ClaimNiveau(out int part, out string conformance)
        {
            // Defaults that remain when there is no metadata stream, no match, or decoding or
            // matching throws.
            part = 0;
            conformance = null;
            try
            {
                var cat = _sel.Doc.Catalog;
                PdfStream m = cat != null ? _sel.Doc.Resolve(cat.Get("Metadata")) as PdfStream : null;
                if (m == null) return;
                string xml = Encoding.UTF8.GetString(m.GetDecoded(_sel.Doc.Resolve));
                // Accepts both the element form pdfaid:part>3 and the attribute form
                // pdfaid:part="3" or '3', and captures one digit; for example pdfaid:part='2'
                // gives part 2.
                System.Text.RegularExpressions.Match mp = System.Text.RegularExpressions.Regex.Match(
                    xml, @"pdfaid:part(?:>|\s*=\s*[""'])\s*(\d)");
                // Conformance is a single letter A, B or U in either case.
                System.Text.RegularExpressions.Match mcf = System.Text.RegularExpressions.Regex.Match(
                    xml, @"pdfaid:conformance(?:>|\s*=\s*[""'])\s*([ABUabu])");
                // Converts the captured digit character to its number, '3' - '0' = 3.
                if (mp.Success) part = mp.Groups[1].Value[0] - '0';
                // Normalises to upper case, so a lower-case b is stored as "B".
                if (mcf.Success) conformance = mcf.Groups[1].Value.ToUpperInvariant();
            }
            catch (System.Exception) { }
        }

        /// <summary>Zet het ingeladen document om naar PDF/A. Volledig verslag:
        /// LastPdfAReport.</summary>
        public PdfAResultaat MakePdfA(int part, string conformance)
        {
            PdfAResultaat res;
            try
            {
                // Pending drawing is written into the document first, so it is part of the
                // converted content.
                FlushDrawing(_sel);
                // The converter receives the current PdfABijlagenBeleid, which BewaakPdfAClaim
                // overrides for its own reconversion.
                res = new PdfA.PdfA2Converter(_sel.Doc, PdfABijlagenBeleid).Uitvoeren(part, conformance);
            }
            catch (System.Exception e)
            {
                // An exception becomes a result carrying the message, so callers always get an
                // object and a report.
                res = new PdfAResultaat(); res.Meldingen.Add("PDF/A-stap mislukt: " + e.Message);
            }
            // Report and result are stored for both success and failure; _lastError is set to 11
            // on failure only and is not reset on success.
            LastPdfAReport = res.Verslag();
            LastPdfAResult = res;
            if (!res.Gelukt) _lastError = 11;
            return res;
        }

        /// <summary>Document is PDF/A-claimend (XMP-metadata met pdfaid:part aanwezig).</summary>
        public bool HeeftPdfAClaim()
        {
            try
            {
                // Null-conditional access lets this run without a selection or document and simply
                // return false.
                var cat = _sel?.Doc?.Catalog;
                PdfStream m = cat != null ? _sel.Doc.Resolve(cat.Get("Metadata")) as PdfStream : null;
                if (m == null) return false;
                // A plain substring test: any metadata text containing pdfaid:part counts, even
                // without a readable digit, in which case BewaakPdfAClaim falls back to 2B.
                return Encoding.UTF8.GetString(m.GetDecoded(_sel.Doc.Resolve)).Contains("pdfaid:part");
            }
            catch (System.Exception) { return false; }
        }

        // ================= rendering =================
        /// <summary>Render one page to an image file. The format is driven by the file
        /// extension; failures are reported via the last error number.</summary>
        public int RenderPageToFile(double dpi, int page, int options, string fileName)
        {
            try
            {
                FlushDrawing(_sel);
                // The renderer works on the serialized bytes, not on the live object model.
                var d = _sel.Doc.SaveVoorWeergave();
                Beelddecoder.Bewaar(PdfiumRenderer.RenderPageRaw(d, page, dpi), fileName, _jpegQuality);
                // Success resets _lastError to 0; any exception sets it to 5.
                _lastError = 0;
                return 1;
            }
            catch (Exception) { _lastError = 5; return 0; }
        }

        /// <summary>Render consecutive pages to files — the file is giving the start name;
        /// subsequent pages are named based on this name.</summary>
        public int RenderDocumentToFile(double dpi, int startPage, int endPage, int options, string fileName)
        {
            try
            {
                FlushDrawing(_sel);
                // Serialized once and reused for every page in the range.
                byte[] geladen = _sel.Doc.SaveVoorWeergave();            // eenmaal serialiseren

                // The end page is clamped to the page count; for example 2..99 on a five-page
                // document renders pages 2 to 5.
                int last = Math.Min(endPage, _sel.Doc.PageCount);
                // A start below 1 or past the clamped end returns 0 without setting _lastError.
                if (startPage < 1 || startPage > last) return 0;
                // A single page is written to fileName exactly as given.
                if (startPage == last)
                {
                    Beelddecoder.Bewaar(PdfiumRenderer.RenderPageRaw(geladen, startPage, dpi), fileName, _jpegQuality);
                    return 1;
                }
                string dir = Path.GetDirectoryName(fileName) ?? "";
                string stem = Path.GetFileNameWithoutExtension(fileName);
                string ext = Path.GetExtension(fileName);
                for (int i = startPage; i <= last; i++)
                {
                    // Each page gets the stem, an underscore and its three-digit number; out.png
                    // for pages 2 to 3 gives out_002.png and out_003.png, and page 1234 gives
                    // out_1234.png.
                    Beelddecoder.Bewaar(PdfiumRenderer.RenderPageRaw(geladen, i, dpi),
                        Path.Combine(dir, stem + "_" + i.ToString("D3") + ext), _jpegQuality);
                }
                return 1;
            }
            catch (Exception) { _lastError = 5; return 0; }
        }

        // ================= permissies / encryptie =================
        /// <summary>Combine the permission flags into one PDF permission mask.</summary>
        public int EncodePermissions(int canPrint, int canCopy, int canChange, int canAddNotes,
            int canFillFields, int canCopyAccess, int canAssemble, int canPrintFull)
        {
            // Starts with every bit set (-1); each permission stays granted unless its flag is 0.
            int Perm = unchecked((int)0xFFFFFFFF);
            // Four low bits are always cleared; with all flags nonzero the result is 0xFFFFFF3C,
            // which is -196.
            Perm &= ~((1 << 0) | (1 << 1) | (1 << 6) | (1 << 7));
            // A zero flag clears its bit; canPrint = 0 additionally clears 1<<2 and gives
            // 0xFFFFFF38, which is -200.
            if (canPrint == 0) Perm &= ~(1 << 2);
            if (canChange == 0) Perm &= ~(1 << 3);
            if (canCopy == 0) Perm &= ~(1 << 4);
            if (canAddNotes == 0) Perm &= ~(1 << 5);
            if (canFillFields == 0) Perm &= ~(1 << 8);
            if (canCopyAccess == 0) Perm &= ~(1 << 9);
            if (canAssemble == 0) Perm &= ~(1 << 10);
            if (canPrintFull == 0) Perm &= ~(1 << 11);
            return Perm;
        }

        /// <summary>Encrypt with password. <paramref name="strength"/> ranges from 0 to 4.</summary>
        public int Encrypt(string owner, string user, int strength, int permissions)
        {
            // An out-of-range strength is rejected before the document is touched.
            if (strength < 0 || strength > 4)
            {
                _lastError = 101;
                return 0;
            }
            try
            {
                // A failure in SetEncryption sets _lastError to 104 and returns 0.
                _sel.Doc.SetEncryption(owner, user, strength, permissions);
                return 1;
            }
            catch (Exception) { _lastError = 104; return 0; }
        }

        /// <summary>Remove encryption.</summary>
        public int Decrypt()
        {
            // No error handling: the call always reports 1.
            _sel.Doc.ClearEncryption();
            return 1;
        }

        /// <summary>Inspect the password/permission state of the selected source.</summary>
        public int SecurityInfo(int securityItem)
        {
            // SourceCrypto describes the encryption of the source that was loaded, not settings
            // made since then with Encrypt.
            PdfCrypto c = _sel.Doc.SourceCrypto;
            // Without source encryption fixed answers are returned: item 0 gives 0, items 1 and 2
            // give 2, item 10 gives 0, all others 4.
            if (c == null)
            {
                switch (securityItem)
                {
                    case 0: return 0;
                    case 1: return 2;
                    case 2: return 2;
                    case 10: return 0;
                    default: return 4;
                }
            }
            // Item 0 returns 1, and items 1 and 2 return 2 when that password is absent or 3 when
            // present.
            switch (securityItem)
            {
                case 0: return 1;
                case 1: return !c.HasUserPassword ? 2 : 3;
                case 2: return !c.HasOwnerPassword ? 2 : 3;
                // Items 3 to 9 test the same bits EncodePermissions sets (1<<2 to 1<<5, 1<<8 to
                // 1<<10); bit 1<<11 has no item here.
                case 3: return PdfCrypto.PermissionState(c, 1 << 2);
                case 4: return PdfCrypto.PermissionState(c, 1 << 3);
                case 5: return PdfCrypto.PermissionState(c, 1 << 4);
                case 6: return PdfCrypto.PermissionState(c, 1 << 5);
                case 7: return PdfCrypto.PermissionState(c, 1 << 8);
                case 8: return PdfCrypto.PermissionState(c, 1 << 9);
                case 9: return PdfCrypto.PermissionState(c, 1 << 10);
                case 10: return PdfCrypto.EncryptionLevel(c);
                default: return 0;
            }
        }

        // ================= tekst / geometrie =================
        public string GetPageText(int extractOptions)
        {
            // Without a current page, or when extraction throws, the result is an empty string.
            PdfPage p = Cur();
            if (p == null) return "";
            FlushDrawing(_sel);
            List<TextRun> runs;
            try { runs = TextExtractor.Extract(_sel.Doc, p); }
            catch (Exception) { return ""; }
            double pageH = p.HeightPoints;
            StringBuilder sb = new StringBuilder();
            // Modes 3 and 4 first merge adjacent runs with the same style and write quoted,
            // comma-separated elements with four corner points each.
            if (extractOptions == 3 || extractOptions == 4)
            {
                // aaneengesloten fragmenten als één element (3) of per stuk (4)
                foreach (TextRun r in VoegAaneen(runs))
                {
                    // Mode 3 writes one element per merged run; mode 4 writes one per piece,
                    // taking its x range from the PieceX pair at 2i and 2i+1.
                    if (extractOptions == 3)
                        AppendElement(sb, r, r.XStart, r.XEnd, r.Text, pageH);
                    else
                        for (int i = 0; i < r.Pieces.Count; i++)
                            AppendElement(sb, r, r.PieceX[i * 2], r.PieceX[i * 2 + 1], r.Pieces[i], pageH);
                }
                return sb.ToString();
            }
            // Mode 2 writes each unmerged run with its start x and baseline through ToUnits,
            // without OriginY, and its colour hex digits in ColorB, ColorG, ColorR order.
            if (extractOptions == 2)
            {
                // one line per run: x,y,#color,size,"font","text"
                foreach (TextRun r in runs)
                    sb.Append(N(ToUnits(r.XStart))).Append(',').Append(N(ToUnits(r.Baseline))).Append(',')
                      .Append('#').Append(HexKleur(r.ColorB)).Append(HexKleur(r.ColorG)).Append(HexKleur(r.ColorR)).Append(',').Append(N(r.Size))
                      .Append(",\"").Append(r.FontName).Append("\",\"").Append(r.Text).Append("\"\r\n");
                return sb.ToString();
            }
            // Regels van boven naar beneden; binnen een regel (1,5 pt) van links naar rechts.
            List<TextRun> regels = new List<TextRun>(runs);
            // Sorts by baseline, highest first, as the first step of the default reading order.
            regels.Sort((a, b) => b.Baseline.CompareTo(a.Baseline));
            for (int start = 0, eind; start < regels.Count; start = eind)
            {
                // A line groups runs whose baseline is within 1.5 of the line's first run; with
                // baselines 700, 699 and 698.6 all three share a line, while 698.4 starts a new
                // one.
                eind = start + 1;
                while (eind < regels.Count && regels[start].Baseline - regels[eind].Baseline <= 1.5) eind++;
                // Only the runs of the current line are sorted left to right by XStart.
                regels.Sort(start, eind - start, Comparer<TextRun>.Create((a, b) => a.XStart.CompareTo(b.XStart)));
            }
            // NaN marks the first run, which is preceded by a line break, so the default output
            // always starts with CRLF.
            double vorigeY = double.NaN;
            // Starting font height used for the paragraph test until a run has been seen.
            double vorigeH = 12;
            foreach (TextRun r in regels)
            {
                if (!double.IsNaN(vorigeY))
                {
                    double dy = vorigeY - r.Baseline;
                    // A baseline drop above 2 starts a new line; after a run of size 10, a drop of
                    // 14 gives one break and a drop of 20 (above 16) also adds a blank line.
                    if (dy > 2)
                    {
                        sb.Append("\r\n");
                        if (dy > vorigeH * 1.6) sb.Append("\r\n");   // witte regel voor alinea
                    }
                }
                else
                    sb.Append("\r\n");
                // Runs on the same line are joined with no separator; spaces come only from the
                // run text.
                sb.Append(r.Text);
                vorigeY = r.Baseline;
                // The height is at least 4, so very small text still needs a real gap for a blank
                // line.
                vorigeH = Math.Max(4, r.Size);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Voegt opeenvolgende tekstfragmenten met dezelfde stijl en basislijn die op
        /// elkaar aansluiten samen tot één element.
        /// </summary>
        private static List<TextRun> VoegAaneen(List<TextRun> runs)
        {
            // The result holds copies, so merging never changes the runs passed in.
            List<TextRun> ut = new List<TextRun>();
            foreach (TextRun r in runs)
            {
                TextRun vorige = ut.Count > 0 ? ut[ut.Count - 1] : null;
                // Only the last merged run can take the next one, so runs join only when they
                // follow each other in extraction order.
                if (vorige != null && SluitAan(vorige, r)) Plak(vorige, r);
                else ut.Add(Kopie(r));
            }
            return ut;
        }

        private static bool SluitAan(TextRun a, TextRun b)
        {
            // Font name, size within 0.001, exact colour and baseline within 0.01 must all match.
            if (a.FontName != b.FontName) return false;
            if (Math.Abs(a.Size - b.Size) > 0.001) return false;
            if (a.ColorR != b.ColorR || a.ColorG != b.ColorG || a.ColorB != b.ColorB)
                return false;
            if (Math.Abs(a.Baseline - b.Baseline) > 0.01) return false;
            // The gap may be slightly negative (overlap); at size 12 the tolerance is max(0.5,
            // 1.8) = 1.8, so gaps between -1.8 and 1.8 join.
            double spleet = b.XStart - a.XEnd;
            double ruimte = Math.Max(0.5, a.Size * 0.15);
            return spleet < ruimte && spleet > -ruimte;
        }

        private static void Plak(TextRun a, TextRun b)
        {
            // The source mapping survives only when both runs have one; otherwise the merged run
            // has none.
            if (a.Bron != null && b.Bron != null) a.Bron.AddRange(b.Bron);
            else a.Bron = null;
            if (b.Pieces.Count > 0)
            {
                // Zonder spatie op de grens hoort het eerste stuk van b bij het laatste
                // stuk van a: beide worden één Pieces/PieceX-interval.
                bool kerning = a.Pieces.Count > 0
                               && !a.Text.EndsWith(" ") && !b.Text.StartsWith(" ");
                // Example: a with piece "Wor" and b with piece "ld", with no space at the join,
                // give one piece "World" spanning from a's start x to b's end x.
                int beginTweede = 0;
                if (kerning)
                {
                    int laatste = a.Pieces.Count - 1;
                    a.Pieces[laatste] = a.Pieces[laatste] + b.Pieces[0];
                    a.PieceX[laatste * 2 + 1] = b.PieceX[1];
                    beginTweede = 1;
                }
                // The remaining pieces of b are appended with their start and end x, keeping two
                // PieceX entries per piece.
                for (int i = beginTweede; i < b.Pieces.Count; i++)
                {
                    a.Pieces.Add(b.Pieces[i]);
                    a.PieceX.Add(b.PieceX[i * 2]);
                    a.PieceX.Add(b.PieceX[i * 2 + 1]);
                }
            }
            // The merged run ends where b ends.
            a.Text += b.Text;
            a.XEnd = b.XEnd;
            // Keeps the higher ascent and the lower descent, so the merged box covers both runs
            // vertically.
            if (b.Ascent > a.Ascent) a.Ascent = b.Ascent;
            if (b.Descent < a.Descent) a.Descent = b.Descent;
        }

        private static TextRun Kopie(TextRun r)
        {
            // New Pieces, PieceX and Bron lists keep later Plak calls from changing the original
            // run's lists.
            return new TextRun
            {
                Text = r.Text, FontName = r.FontName, Size = r.Size,
                ColorR = r.ColorR, ColorG = r.ColorG, ColorB = r.ColorB,
                XStart = r.XStart, XEnd = r.XEnd, Baseline = r.Baseline,
                Ascent = r.Ascent, Descent = r.Descent,
                Pieces = new List<string>(r.Pieces), PieceX = new List<double>(r.PieceX),
                Bron = r.Bron == null ? null : new List<TekenBron>(r.Bron)
            };
        }

        private void AppendElement(StringBuilder sb, TextRun r, double x0, double x1,
            string tekst, double pageH)
        {
            // Empty or null text writes nothing.
            if (tekst == null || tekst.Length == 0) return;
            // Top and bottom of the box are taken from baseline plus Ascent and baseline plus
            // Descent.
            double yTop = r.Baseline + r.Ascent;
            double yBot = r.Baseline + r.Descent;
            // Both y values go through OriginY with the page height before being converted to
            // units.
            double oy = OriginY(yBot, pageH);
            double oyh = OriginY(yTop, pageH);
            // Format: "font",#RRGGBB,size, then the corners (x0,bottom), (x1,bottom), (x1,top),
            // (x0,top) and the quoted text, ending in CRLF.
            sb.Append('"').Append(r.FontName).Append("\",#")
              .Append(HexKleur(r.ColorR)).Append(HexKleur(r.ColorG)).Append(HexKleur(r.ColorB)).Append(',').Append(N(r.Size)).Append(',')
              .Append(N(ToUnits(x0))).Append(',').Append(N(ToUnits(oy))).Append(',')
              .Append(N(ToUnits(x1))).Append(',').Append(N(ToUnits(oy))).Append(',')
              .Append(N(ToUnits(x1))).Append(',').Append(N(ToUnits(oyh))).Append(',')
              .Append(N(ToUnits(x0))).Append(',').Append(N(ToUnits(oyh)))
              .Append(",\"").Append(tekst).Append("\"\r\n");
        }

        private static string HexKleur(double v)
        {
            // Clamps to 0..1 and scales to 0..255; 0.5 gives 127.5, which Math.Round rounds to the
            // even 128, written as "80".
            int b = (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);
            return b.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>Regels van de huidige pagina, opgebouwd uit woorden.</summary>
        public List<PaginaRegel> PaginaRegels()
        {
            PdfPage p = Cur();
            // No current page, or an extraction failure, gives an empty list.
            if (p == null) return new List<PaginaRegel>();
            FlushDrawing(_sel);
            try { return TalbeNia.TextExtract.WoordOpbouw.Bouw(TextExtractor.Extract(_sel.Doc, p)); }
            catch (System.Exception) { return new List<PaginaRegel>(); }
        }

        /// <summary>Store the position and size of every textblock on a page — access the
        /// stored textblocks with the subsequent method calls.</summary>
        public int ExtractPageTextBlocks(int extractOptions)
        {
            PdfPage p = Cur();
            if (p == null) return 0;
            FlushDrawing(_sel);
            // Returns the id of the stored list, or 0 when no page is current or building the list
            // fails.
            return MaakTextList(_sel.Doc, p);
        }

        public int ExtractFilePageTextBlocks(string inputFileName, string password, int page, int options)
        {
            try
            {
                // A null password is passed as an empty string; the file is loaded on its own,
                // apart from the selected document.
                PdfDocument doc = PdfDocument.LoadFile(inputFileName, password ?? "");
                // The page number is 1-based; outside 1..PageCount the result is 0.
                if (page < 1 || page > doc.PageCount) return 0;
                return MaakTextList(doc, doc.Pages[page - 1]);
            }
            catch (Exception) { return 0; }
        }

        private int MaakTextList(PdfDocument doc, PdfPage p)
        {
            try
            {
                // Adjacent runs are merged first, so a text block is a merged run, as in
                // GetPageText mode 3.
                List<TextRun> runs = VoegAaneen(TextExtractor.Extract(doc, p));
                // The id comes from a counter on the instance and the list stays in _textLists
                // until ReleaseTextBlocks.
                int id = _nextTextList++;
                // The page height is kept with the runs so bounds can later be converted through
                // OriginY without the page.
                _textLists[id] = new TextBlockList { Runs = runs, PageH = p.HeightPoints };
                return id;
            }
            catch (Exception) { return 0; }
        }

        public int GetTextBlockCount(int textBlockListID)
        {
            TextBlockList l;
            // An unknown id gives 0.
            return _textLists.TryGetValue(textBlockListID, out l) ? l.Runs.Count : 0;
        }

        public string GetTextBlockText(int textBlockListID, int index)
        {
            // Block indexes are 1-based; an unknown list or an index out of range gives an empty
            // string or 0 in these getters.
            TextRun r = Blok(textBlockListID, index);
            return r == null ? "" : r.Text;
        }

        public string GetTextBlockFontName(int textBlockListID, int index)
        {
            TextRun r = Blok(textBlockListID, index);
            return r == null ? "" : r.FontName;
        }

        public double GetTextBlockFontSize(int textBlockListID, int index)
        {
            TextRun r = Blok(textBlockListID, index);
            return r == null ? 0 : r.Size;
        }

        /// <summary>boundIndex 1..8: TopLeft,TopRight,BottomRight,BottomLeft (x,y pairs).</summary>
        public double GetTextBlockBound(int textBlockListID, int index, int boundIndex)
        {
            TextBlockList l;
            // An unknown list, an index outside 1..Count or a boundIndex outside 1..8 gives 0.
            if (!_textLists.TryGetValue(textBlockListID, out l)) return 0;
            if (index < 1 || index > l.Runs.Count) return 0;
            TextRun r = l.Runs[index - 1];
            // Min and max make left never exceed right, even when XStart is greater than XEnd.
            double left = ToUnits(Math.Min(r.XStart, r.XEnd));
            double right = ToUnits(Math.Max(r.XStart, r.XEnd));
            // Bottom and top use Descent and Ascent, as in AppendElement.
            double bot = ToUnits(OriginY(r.Baseline + r.Descent, l.PageH));
            double top = ToUnits(OriginY(r.Baseline + r.Ascent, l.PageH));
            switch (boundIndex)
            {
                case 1: return left;          // TopLeft.x
                case 2: return bot;           // TopLeft.y
                case 3: return right;         // TopRight.x
                case 4: return bot;           // TopRight.y
                case 5: return right;         // BottomRight.x
                case 6: return top;           // BottomRight.y
                case 7: return left;          // BottomLeft.x
                case 8: return top;           // BottomLeft.y
                default: return 0;
            }
        }

        /// <summary>Release the stored struct with textblocks.</summary>
        public int ReleaseTextBlocks(int textBlockListID)
        {
            // 1 when the id existed and was removed, otherwise 0.
            return _textLists.Remove(textBlockListID) ? 1 : 0;
        }

        private TextRun Blok(int listId, int index)
        {
            TextBlockList l;
            if (!_textLists.TryGetValue(listId, out l)) return null;
            // index 1 maps to Runs[0].
            if (index < 1 || index > l.Runs.Count) return null;
            return l.Runs[index - 1];
        }

        /// <summary>Inhoudsstroom van de huidige pagina.</summary>
        public byte[] GetPageContentToString()
        {
            PdfPage p = Cur();
            // The raw page content bytes are returned, not a decoded string; an empty array when
            // no page is current.
            if (p == null) return new byte[0];
            FlushDrawing(_sel);
            return _sel.Doc.PageContentBytes(p.Dict);
        }

        /// <summary>Verwijdert de zoektekst uit de inhoud van de huidige pagina en uit de
        /// Form XObjects daarvan; retourneert het aantal verwijderde voorkomens.</summary>
        public int RemovePageText(string zoektekst)
        {
            // An empty search string is refused: IndexOf with an empty string matches at the start
            // position, so the search loops would never advance.
            if (string.IsNullOrEmpty(zoektekst)) return 0;
            PdfPage p = Cur();
            if (p == null) return 0;
            PdfDocument doc = _sel.Doc;
            // The page's own content is handled before its Form XObjects; the result is the sum of
            // both counts.
            int aantal = WisUitPaginaInhoud(doc, p, zoektekst)
                       + WisUitXObjects(doc, p, zoektekst);
            // The cached drawing for this page is dropped once anything was removed.
            if (aantal > 0) _sel.Draw.PageDraws.Remove(p.ObjNum);
            return aantal;
        }

        /// <summary>Verwijdert de zoektekst uit de pagina-inhoud en vervangt de inhoud
        /// door een nieuw stream-object.</summary>
        private int WisUitPaginaInhoud(PdfDocument doc, PdfPage p, string zoektekst)
        {
            try
            {
                FlushDrawing(_sel);
                byte[] icnt = doc.PageContentBytes(p.Dict);
                // Resources come from the page dictionary, or else from p.Resources.
                PdfDict resources = doc.ResolveDict(p.Dict.Get("Resources"))
                                   ?? (p.Resources != null ? doc.ResolveDict(p.Resources) : null);
                byte[] nieuw;
                int n = SnijUitStroom(doc, p, icnt, resources, zoektekst, out nieuw);
                // When nothing was found the page is left unchanged.
                if (n == 0) return 0;
                PdfStream s = PdfStream.FromPlain(new PdfDict(), nieuw, true);
                // Contents is pointed at the new stream object with generation 0.
                p.Dict.Set("Contents", new PdfRef(doc.AddObject(s), 0));
                _lastError = 0;
                return n;
            }
            catch (Exception) { _lastError = 104; return 0; }
        }

        /// <summary>
        /// Knipt de zoektekst uit de tekststrings van een inhoudsstroom. Retourneert het
        /// aantal gevonden voorkomens; <paramref name="uitBytes"/> = de stroom met de
        /// betreffende tekens verwijderd.
        /// </summary>
        private int SnijUitStroom(PdfDocument doc, PdfPage p, byte[] inhoud,
                                  PdfDict resources, string zoektekst, out byte[] uitBytes)
        {
            // Set to the input first, so every early return or failure hands back the unchanged
            // stream.
            uitBytes = inhoud;
            try
            {
                var toks = TalbeNia.TextExtract.ContentTokenizer.Tokenize(inhoud);
                // Per stringwaarde het eerste token dat ernaar verwijst.
                var strOp = new Dictionary<byte[], CsToken>();
                // Maps each string value to its first token; byte[] keys compare by reference, so
                // only the array object the token holds will match.
                foreach (var t in toks)
                    if (t.Type == CsToken.Kind.String && t.Str != null && !strOp.ContainsKey(t.Str))
                        strOp[t.Str] = t;

                // The extractor gets the same token list, so its TekenBron.Blok arrays can match
                // the keys of strOp.
                List<TextRun> runs = TextExtractor.ExtractMetBron(doc, p, toks, resources);
                // For each string value, a flag per byte marking what must be removed.
                Dictionary<byte[], bool[]> wissen = new Dictionary<byte[], bool[]>();  // per stringwaarde de te wissen bytes
                int gevonden = 0;
                foreach (TextRun w in WoordOpbouw.GeoWoorden(runs))
                {
                    // Words without exactly one source entry per character are skipped, because
                    // matched characters could not be traced back to bytes.
                    if (w.Bron == null || w.Bron.Count != w.Text.Length) continue;
                    // Matches do not overlap: after a hit the search resumes after its end.
                    int pos = w.Text.IndexOf(zoektekst, System.StringComparison.Ordinal);
                    while (pos >= 0)
                    {
                        // Each matched character marks its source bytes from Offset for Lengte
                        // bytes.
                        for (int i = pos; i < pos + zoektekst.Length; i++)
                        {
                            TekenBron b = w.Bron[i];
                            bool[] m;
                            if (!wissen.TryGetValue(b.Blok, out m))
                            {
                                m = new bool[b.Blok.Length];
                                wissen[b.Blok] = m;
                            }
                            // Marking stops at the end of the string array, so a source entry
                            // running past it cannot overflow.
                            for (int k = 0; k < b.Lengte && (b.Offset + k) < m.Length; k++)
                                m[b.Offset + k] = true;
                        }
                        gevonden++;
                        pos = w.Text.IndexOf(zoektekst, pos + zoektekst.Length, System.StringComparison.Ordinal);
                    }
                }
                // Nothing found leaves the stream untouched.
                if (gevonden == 0) return 0;

                var reeks = new List<int[]>();
                var bytes = new List<byte[]>();
                // Each affected string is rebuilt from its unmarked bytes; strings with no token
                // in strOp are skipped.
                foreach (var kv in wissen)
                {
                    CsToken t;
                    if (!strOp.TryGetValue(kv.Key, out t)) continue;
                    List<byte> keep = new List<byte>();
                    for (int i = 0; i < kv.Key.Length; i++)
                        if (!kv.Value[i]) keep.Add(kv.Key[i]);
                    // The kept bytes are written as a hex string; removing "ll" from "Hello" keeps
                    // H, e and o and gives <48656F>.
                    StringBuilder sb = new StringBuilder(keep.Count * 2 + 2);
                    sb.Append('<');
                    foreach (byte b in keep) sb.Append(b.ToString("X2"));
                    sb.Append('>');
                    // Stores the token's start and end offsets plus the index of its replacement
                    // bytes.
                    reeks.Add(new[] { t.Start, t.End, bytes.Count });
                    bytes.Add(PdfText.Latin1.GetBytes(sb.ToString()));
                }
                // When none of the marked strings had a token, 0 is returned even though matches
                // were counted.
                if (reeks.Count == 0) return 0;
                // van achter naar voren vervangen, zodat de posities geldig blijven
                reeks.Sort((a, b) => b[0].CompareTo(a[0]));
                // Each token span is replaced by its new string, from the last token back to the
                // first.
                List<byte> inh = new List<byte>(inhoud);
                foreach (var r in reeks)
                {
                    inh.RemoveRange(r[0], r[1] - r[0]);
                    inh.InsertRange(r[0], bytes[r[2]]);
                }
                uitBytes = inh.ToArray();
                _lastError = 0;
                return gevonden;
            }
            catch (Exception) { _lastError = 104; return 0; }
        }

        /// <summary>Verwijdert de zoektekst uit de Form XObjects van de pagina; elk
        /// gewijzigd XObject wordt een nieuw stream-object.</summary>
        private int WisUitXObjects(PdfDocument doc, PdfPage p, string zoektekst)
        {
            // Running total, returned even when a later XObject throws.
            int totaal = 0;
            try
            {
                PdfDict pageRes = doc.ResolveDict(p.Dict.Get("Resources"))
                                  ?? (p.Resources != null ? doc.ResolveDict(p.Resources) : null);
                if (pageRes == null) return 0;
                PdfDict xobjs = doc.ResolveDict(pageRes.Get("XObject"));
                if (xobjs == null) return 0;
                // The keys are copied first because xobjs.Set changes the dictionary inside the
                // loop.
                foreach (string naam in new List<string>(xobjs.Items.Keys))
                {
                    PdfStream x = doc.Resolve(xobjs.Get(naam)) as PdfStream;
                    // Only Form XObjects are searched; images and unresolvable entries are
                    // skipped.
                    if (x == null || x.Dict == null || x.Dict.NameValue("Subtype") != "Form") continue;
                    byte[] xin;
                    // An XObject that cannot be decoded is skipped, not counted as an error.
                    try { xin = x.GetDecoded(doc.Resolve); } catch (Exception) { continue; }
                    if (xin == null || xin.Length == 0) continue;
                    // The form's own Resources are used when present, otherwise those of the page.
                    PdfDict xres = doc.ResolveDict(x.Dict.Get("Resources")) ?? pageRes;
                    byte[] xuit;
                    int n = SnijUitStroom(doc, p, xin, xres, zoektekst, out xuit);
                    if (n == 0) continue;
                    // Length, Filter and DecodeParms are left out because the new stream is built
                    // from decoded data.
                    PdfDict nd = new PdfDict();
                    foreach (var kv in x.Dict.Items)
                        if (kv.Key != "Length" && kv.Key != "Filter" && kv.Key != "DecodeParms")
                            nd.Set(kv.Key, kv.Value);
                    PdfStream ns = PdfStream.FromPlain(nd, xuit, true);
                    // The XObject name is pointed at the new stream object; the page content that
                    // draws it stays as it was.
                    xobjs.Set(naam, new PdfRef(doc.AddObject(ns), 0));
                    totaal += n;
                }
            }
            catch (Exception) { _lastError = 104; }
            return totaal;
        }

        /// <summary>Number of times the string appears in the words of the current page.</summary>
        public int CountPageText(string zoektekst)
        {
            // Same empty-string guard as RemovePageText, for the same reason.
            if (string.IsNullOrEmpty(zoektekst)) return 0;
            PdfPage p = Cur();
            if (p == null) return 0;
            try
            {
                FlushDrawing(_sel);
                var runs = TextExtractor.Extract(_sel.Doc, p);
                int n = 0;
                // Counts matches that do not overlap within each word: "aa" is found twice in
                // "aaaa" and once in "aaa"; words without a source mapping also count, so this can
                // exceed what RemovePageText removes.
                foreach (TextRun w in WoordOpbouw.GeoWoorden(runs))
                {
                    int pos = w.Text.IndexOf(zoektekst, System.StringComparison.Ordinal);
                    while (pos >= 0) { n++; pos = w.Text.IndexOf(zoektekst, pos + zoektekst.Length, System.StringComparison.Ordinal); }
                }
                return n;
            }
            catch (Exception) { return 0; }
        }
    }
}
