/*
 * Imports PDF files as letterhead into a per-user library folder, and later shrinks or rebuilds
 * those library copies from their linked source files. Import loads the source, lets the user pick
 * one page of a multi-page file, offers removal of a white background area, times rendering,
 * checks size against a guideline and a hard maximum, then copies the result into the library and
 * links it to the source. Verklein and Bijwerken work on an existing library file and its stored
 * link, and ImporteerStil imports without dialogs. All share one PDF library instance whose
 * selected document is switched with SelectDocument, and each removes the documents it loaded
 * before returning.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using ObneVio;
using TalbeNia;
using PDFLibrary = DebenuPDFLibraryDLL1611.PDFLibrary;

namespace RensaRio
{
    /// <summary>
    /// Letterhead-import en -bibliotheek.
    /// </summary>
    public static class LetterheadImport
    {
        /// <summary>
        /// Rendering-time thresholds in milliseconds used by Import: above TRAAG_MS the user is
        /// asked, above TE_TRAAG_MS the file is refused. Both tests are strict, so exactly 500
        /// passes silently, exactly 1000 still only asks, and 1200 is refused.
        /// </summary>
        public const int TRAAG_MS = 500;
        public const int TE_TRAAG_MS = 1000;

        /// <summary>Letterhead-bibliotheek onder de lokale applicatiegegevens.</summary>
        public static string LibraryDir
        {
            // Computed on each access; the folder itself is created by CopyToLibrary, not here.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza"); }
        }

        /// <summary>Richtlijn voor de grootte van briefpapierbestanden.</summary>
        public static long SizeLimitBytes { get { return ObneVio.BriefpapierBron.Richtlijn(); } }

        /// <summary>
        /// Looks up a translated text by key; a missing or empty translation yields the built-in
        /// fallback, so every dialog and message has text even without a translation.
        /// </summary>
        private static string T(string key, string fallback)
        {
            string value = Lang.Get(key);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// Importeer een PDF als briefpapier. Heeft het bestand meer pagina's, dan
        /// kiest de gebruiker er één; het resultaat wordt in de bibliotheek gekopieerd
        /// en aan het bronbestand gekoppeld. Retourneert het pad in de bibliotheek,
        /// of null bij annuleren.
        /// </summary>
        public static string Import(IWin32Window owner, PDFLibrary dpl, string tempDir, string sourcePath, bool isCover)
        {
            // Stops before loading when the source can't be made available locally; Beschikbaar
            // has then already shown the reason.
            if (!Beschikbaar(owner, sourcePath)) return null;

            // LoadFromFile returns 1 on success and selects the loaded document, so
            // SelectedDocument below yields its id.
            if (dpl.LoadFromFile(sourcePath, "") != 1)
            {
                MessageBox.Show(owner, T("lh_imp_unreadable", "Dit PDF-bestand kan niet worden gebruikt. Waarschijnlijk is het beveiligd (wachtwoord of beperkingen). Vraag een onbeveiligde versie, of druk het opnieuw af naar PDF zonder beveiliging.") + "\n\n" + sourcePath,
                    "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            int doc = dpl.SelectedDocument();
            int libDoc = doc;                 // document dat wordt geschreven; kan bijgesneden zijn
            int pages = dpl.PageCount();

            string suffix = "";
            int chosenPage = 0;                                 // gekozen pagina, als bijgesneden
            // These three flags are passed to Koppel so the link records the page pick, white-area
            // removal and compression.
            bool didWhite = false, compressed = false;

            // Every return inside the try still runs the finally, which removes the loaded source
            // and any extracted page document from the library instance.
            try
            {
                // ── Het bestand zit al in de briefpapier-map ──
                if (LetterheadStore.IsInLibraryFolder(sourcePath))
                {
                    // Cover en één enkele pagina: alles staat er al.
                    if (isCover || pages <= 1)
                    {
                        // A file already in the library folder is not copied again; only the
                        // library-side setup is ensured and the same path is returned.
                        LetterheadWriter.EnsureLibraryFile(sourcePath);
                        return sourcePath;
                    }
                    // Paginabriefpapier met meer pagina's: een andere pagina maakt er een ander bestand van.
                }

                // ── Meerpaginabriefpapier: kies de pagina ──
                if (!isCover && pages > 1)
                {
                    // Returns the 1-based page number, or 0 when the dialog is closed without OK.
                    int chosen = PageChoiceDialog.Choose(owner, dpl, doc, pages, tempDir);
                    if (chosen < 1) return null; // geannuleerd
                    // The chosen page is copied into a fresh document after its initial page, so
                    // deleting page 1 leaves the chosen page as page 1. The suffix makes the
                    // library name differ per page, e.g. page 3 of brief.pdf becomes brief-p3.
                    libDoc = dpl.NewDocument();
                    dpl.CopyPageRanges(doc, chosen.ToString());
                    dpl.DeletePages(1, 1);
                    suffix = "-p" + chosen;
                    chosenPage = chosen;
                }

                // ── Analyseer pagina 1 op een wit vlak en op een paginavullend beeld ──
                if (!isCover)
                {
                    // A first pass with false only reports coverage flags; the second call with
                    // true, made only after the user chooses removal, changes the page. The
                    // full-page-image case is only checked when no white fill was found.
                    PageCoverage cov = LetterheadTransparency.AnalyzePage(dpl, libDoc, 1, false);

                    if ((cov & PageCoverage.WhiteFill) != 0)
                    {
                        // 0 cancels, 1 removes the white area, any other answer keeps the page as
                        // it is.
                        int c = WhiteRectDialog.Ask(owner);
                        if (c == 0) return null;                 // geannuleerd
                        if (c == 1) { LetterheadTransparency.AnalyzePage(dpl, libDoc, 1, true); didWhite = true; }
                        // c == 2 → as-is
                    }
                    else if ((cov & PageCoverage.FullPageImage) != 0)
                    {
                        // Paginavullend beeld (scan) zonder witte vlakken: vragen, niet afwijzen.
                        string q = T("lh_imp_scan", "Dit briefpapier is een paginavullende afbeelding (bv. een scan) en is daardoor niet doorzichtig: als extra laag bedekt het alles eronder. Als enige achtergrondlaag werkt het wel. Wil je het gebruiken?");
                        // Only Yes continues; the image page is used unchanged, and any other
                        // answer cancels the import.
                        if (MessageBox.Show(owner, q, "Evriza PDF Creator", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                            != DialogResult.Yes) return null;
                    }
                }

                // ── Schrijf naar tijdelijk bestand voor grootte-check ──
                string tmpFile = Path.Combine(tempDir, "lh_import.pdf");
                // Clears a previous run's file with the same fixed name; delete errors are
                // ignored.
                try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
                // SaveToFile writes the selected document, so libDoc must be selected: after a
                // page pick it is the extracted single-page document, otherwise the source itself.
                dpl.SelectDocument(libDoc);

                // Beelden compacteren voor gebruik als briefpapier.
                Briefpapierbeelden(dpl, libDoc);

                // The file is written before measuring because both the render timing and the size
                // checks work on the saved file.
                if (dpl.SaveToFile(tmpFile) != 1 || !File.Exists(tmpFile)) return null;

                // ── Weergavetijd: hoe lang één pagina tekenen duurt ──
                if (!isCover)
                {
                    // Timing applies only to page letterhead, not to covers; the measured value is
                    // the time to draw one page of the saved file.
                    long ms = Briefpapiernorm.Weergavetijd(tmpFile);
                    if (ms > TE_TRAAG_MS)
                    {
                        // Niet vragen maar weigeren.
                        MessageBox.Show(owner, string.Format(T("LH_IMP_TE_TRAAG", "Dit briefpapier is te zwaar om te gebruiken: één pagina tekenen duurt {0} ms, en dat gebeurt op elke pagina van elke PDF, ook bij uw ontvangers. Meestal is het logo dan opgebouwd uit heel veel lijntjes. Vraag een lichtere versie aan, of sla het logo op als afbeelding (PNG op 600 dpi)."),
                            ms), "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return null;
                    }
                    // Between the two thresholds the user decides; No or closing the box cancels
                    // the import.
                    if (ms > TRAAG_MS
                        && MessageBox.Show(owner, string.Format(T("LH_IMP_TRAAG", "Dit briefpapier is zwaar: één pagina tekenen duurt {0} ms. Op een tragere computer of bij een ontvanger kan een PDF daardoor traag openen. Toch gebruiken?"), ms),
                            "Evriza PDF Creator", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return null;
                }

                // ── Totale PDF-groottecheck + compressie-aanbod ──
                long size = new FileInfo(tmpFile).Length;
                // Soft guideline: exceeding it only opens SizeDialog; the hard maximum is checked
                // later, after any compression.
                long limitBytes = SizeLimitBytes;
                if (size > limitBytes)
                {
                    // 0 cancels, 1 compresses, any other value keeps the file as it is.
                    int c = SizeDialog.Ask(owner, size, limitBytes);
                    if (c == 0) return null;                                      // geannuleerd
                    if (c == 1)
                    {
                        // The uncompressed bytes are kept in memory so they can be written back
                        // when compression doesn't help.
                        byte[] origineel = File.ReadAllBytes(tmpFile);
                        Comprimeer(dpl, libDoc);
                        try { File.Delete(tmpFile); } catch { }
                        if (dpl.SaveToFile(tmpFile) != 1 || !File.Exists(tmpFile)) return null;
                        long csize = new FileInfo(tmpFile).Length;
                        compressed = csize < size;                                // ná zekerheid over uitkomst
                        // Asks only when the compressed file is still over the guideline and not
                        // smaller than before; on Yes the original bytes are restored, matching
                        // compressed staying false. Example: 3 MB stays 3 MB with a 1 MB
                        // guideline, so the user is asked and the original returns.
                        if (csize > limitBytes && csize >= size)
                        {
                            // Gewoon doorgaan terwijl er niets is geslonken is geen keuze
                            // die de gebruiker heeft gemaakt.
                            string csTekst = T("lh_imp_noshrink", "Verkleinen leverde niets op ({0}). Wil je het bestand toch gebruiken?");
                            if (MessageBox.Show(owner, string.Format(csTekst, Fmt(csize)),
                                "Evriza PDF Creator", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                                return null;
                            File.WriteAllBytes(tmpFile, origineel);
                        }
                    }
                }

                // ── Harde bovengrens ──
                if (new FileInfo(tmpFile).Length > ObneVio.BriefpapierBron.Maximum())
                {
                    MessageBox.Show(owner, string.Format(T("LH_IMP_TE_GROOT", "Dit bestand is {0}; briefpapier mag hooguit {1} zijn. Het komt in elke PDF, en daarboven kan een mail met één brief al door een mailserver worden geweigerd. Vraag een lichtere versie aan."),
                        Fmt(new FileInfo(tmpFile).Length), Fmt(ObneVio.BriefpapierBron.Maximum())),
                        "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }

                // ── Kopieer naar bibliotheek met unieke naam per (bestand + paginakeuze) ──
                string bibliotheek = CopyToLibrary(tmpFile, Path.GetFileNameWithoutExtension(sourcePath) + suffix);

                // A link is written only when the source itself isn't a library file. The third
                // argument is true only when no page was picked, no white area was removed and
                // compression did not shrink the file.
                if (bibliotheek != null && !ObneVio.BriefpapierBron.InBibliotheek(sourcePath))
                    ObneVio.BriefpapierBron.Koppel(bibliotheek, sourcePath, chosenPage == 0 && !didWhite && !compressed, chosenPage, didWhite, false, compressed);

                return bibliotheek;
            }
            finally
            {
                // Each removal is guarded separately so a failure removing the page document still
                // lets the source document be removed.
                try { if (libDoc != doc) dpl.RemoveDocument(libDoc); } catch { }
                try { dpl.RemoveDocument(doc); } catch { }
            }
        }

        /// <summary>
        /// Het bronbestand beschikbaar maken voordat het wordt geopend. Een bestand
        /// dat alleen online staat wordt zo mogelijk opgehaald; lukt dat niet, dan
        /// wordt (alleen met een owner) gemeld waarom.
        /// </summary>
        private static bool Beschikbaar(IWin32Window owner, string path)
        {
            string detail;
            // Nu means the file is available locally and returns at once.
            BriefpapierBron.Toestand t = BriefpapierBron.Beschikbaar(path, out detail);
            if (t == BriefpapierBron.Toestand.Nu) return true;

            if (t == BriefpapierBron.Toestand.Online)
            {
                // Only online-only files are fetched; the wait cursor is restored in finally even
                // if the fetch throws, and a failed fetch falls through to the message.
                Cursor prev = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
                try { if (BriefpapierBron.HaalBinnen(path, 60000) != null) return true; }
                finally { Cursor.Current = prev; }
            }
            // Without an owner, as in ImporteerStil, failure is silent.
            if (owner == null) return false;

            // The message follows the state; any state other than Online or Onbereikbaar is
            // reported as a missing file.
            string msg;
            if (t == BriefpapierBron.Toestand.Online)
                msg = T("lh_imp_onedrive", "Dit bestand staat alleen online (OneDrive) en is niet op deze computer gedownload. Kies in de Verkenner 'Altijd behouden op dit apparaat' of open het eerst, en probeer het dan opnieuw.");
            else if (t == BriefpapierBron.Toestand.Onbereikbaar)
                msg = T("lh_imp_offline", "De map of server waar dit bestand staat is nu niet bereikbaar. Probeer het opnieuw zodra de verbinding er is.");
            else
                msg = T("lh_imp_missing", "Dit bestand bestaat niet (meer).");

            MessageBox.Show(owner, msg + "\n\n" + path, "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Comprimeer het document: beelden, content-streams en fonts.
        /// </summary>
        private static void Comprimeer(PDFLibrary dpl, int doc)
        {
            // Selects the document first because the compression calls act on the selected one.
            // Used when the user chooses to shrink at import, by Verklein, and by Bijwerken when
            // the link records compression.
            dpl.SelectDocument(doc);
            dpl.CompacteerBeelden(2);
            dpl.CompressContent();
            dpl.CompressFonts(1);
        }

        /// <summary>
        /// Beelden compacteren voor gebruik als briefpapier.
        /// </summary>
        private static void Briefpapierbeelden(PDFLibrary dpl, int doc)
        {
            // Image compaction run on every import and rebuild before saving; Comprimeer uses a
            // different setting and adds content and font compression.
            dpl.SelectDocument(doc);
            dpl.CompacteerBeelden(3);
        }

        /// <summary>
        /// Het opgeslagen briefpapier verkleinen; het wordt alleen vervangen als het
        /// resultaat kleiner is.
        /// </summary>
        /// <returns>De nieuwe grootte, of -1.</returns>
        public static long Verklein(IWin32Window owner, PDFLibrary dpl, string tempDir, string libFile)
        {
            // Returns -1 for a missing file, a load or save failure, no gain, a failed replacement
            // or any exception during replacement; otherwise the new length of the library file.
            if (!File.Exists(libFile)) return -1;
            long oud = new FileInfo(libFile).Length;

            // The library copy itself is loaded, not its source, so compression works on what was
            // stored.
            if (dpl.LoadFromFile(libFile, "") != 1) return -1;
            int doc = dpl.SelectedDocument();
            string tmp = Path.Combine(tempDir, "lh_shrink.pdf");
            try
            {
                Comprimeer(dpl, doc);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                if (dpl.SaveToFile(tmp) != 1 || !File.Exists(tmp)) return -1;
                long nieuw = new FileInfo(tmp).Length;
                // Equal size counts as no gain, so the library file is only replaced by a strictly
                // smaller one.
                if (nieuw >= oud)
                {
                    // Melden, anders lijkt de knop niets te doen.
                    MessageBox.Show(owner,
                        string.Format(T("lh_imp_noshrink2", "Verkleinen leverde niets op ({0})."), Fmt(nieuw)),
                        "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return -1;
                }
            }
            finally { try { dpl.RemoveDocument(doc); } catch { } }

            try
            {
                // A false result from VervangKopie leaves the link untouched.
                if (!ObneVio.BriefpapierBron.VervangKopie(libFile, File.ReadAllBytes(tmp))) return -1;
                ObneVio.BriefpapierBron.Koppeling k = ObneVio.BriefpapierBron.Lees(libFile);
                // The link is rewritten only when a flag changes: it is marked compressed and no
                // longer direct, so Bijwerken repeats Comprimeer on a later rebuild.
                if (k != null && (k.Direct || !k.Verkleind)) { k.Direct = false; k.Verkleind = true; ObneVio.BriefpapierBron.Schrijf(libFile, k); }
                return new FileInfo(libFile).Length;
            }
            catch { return -1; }
            finally { try { File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Het briefpapierbestand opnieuw opbouwen uit het gekoppelde bronbestand,
        /// met dezelfde bestandsnaam, zodat alles wat ernaar verwijst de nieuwe
        /// versie gebruikt. De ingrepen van de eerste import (paginakeuze, wit vlak,
        /// verkleinen) worden opnieuw gedaan.
        /// </summary>
        public static bool Bijwerken(IWin32Window owner, PDFLibrary dpl, string tempDir, string libFile)
        {
            // Without a stored link there is no source to rebuild from.
            ObneVio.BriefpapierBron.Koppeling k = ObneVio.BriefpapierBron.Lees(libFile);
            if (k == null) return false;
            string bron = ObneVio.BriefpapierBron.Bronpad(k);
            if (!Beschikbaar(owner, bron)) return false;

            // The rebuild starts from the linked source, not from the current library copy.
            if (dpl.LoadFromFile(bron, "") != 1) return false;
            int doc = dpl.SelectedDocument();
            int libDoc = doc;
            string tmp = Path.Combine(tempDir, "lh_update.pdf");
            // Starts as the page stored at first import; 0 means the whole source document is
            // written.
            int pagina = k.Pagina;
            try
            {
                // De nieuwe versie kan minder pagina's hebben.
                int hoeveel = dpl.PageCount();
                // When the stored page no longer exists, an owner is asked to choose again;
                // without one a message is stored on the link and the old library file remains.
                // Example: page 3 stored, new source has 2 pages.
                if (pagina > 0 && pagina > hoeveel)
                {
                    if (owner == null)
                    {
                        // Zonder scherm kan hier niet worden gevraagd; de melding blijft bij de koppeling.
                        k.Melding = string.Format(T("LH_BRON_PAGINA_WEG", "pagina {0} bestaat niet meer in de nieuwe versie; kies hem opnieuw in de bibliotheek"), pagina);
                        ObneVio.BriefpapierBron.Schrijf(libFile, k);
                        return false;
                    }
                    pagina = PageChoiceDialog.Choose(owner, dpl, doc, hoeveel, tempDir);
                    if (pagina < 1) return false;
                }
                // Same extraction as Import: the chosen page ends up as page 1 of a new document.
                if (pagina > 0)
                {
                    libDoc = dpl.NewDocument();
                    dpl.CopyPageRanges(doc, pagina.ToString());
                    dpl.DeletePages(1, 1);
                }

                // Dezelfde ingrepen als bij de eerste import, in dezelfde volgorde.
                if (k.WitVlak)
                    LetterheadTransparency.AnalyzePage(dpl, libDoc, 1, true);

                // Fixed temp name, separate from the ones Import and Verklein use.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                dpl.SelectDocument(libDoc);

                // De beelden compacteren, daarna zo nodig de rest.
                Briefpapierbeelden(dpl, libDoc);

                // No timing check, guideline dialog or compression offer runs here; only the hard
                // maximum below can stop the rebuild.
                if (k.Verkleind) Comprimeer(dpl, libDoc);

                if (dpl.SaveToFile(tmp) != 1 || !File.Exists(tmp)) return false;

                // Bovengrens: te groot wordt niet overgenomen, de vorige versie blijft.
                if (new FileInfo(tmp).Length > ObneVio.BriefpapierBron.Maximum())
                {
                    // The message is stored on the link and logged, and false is returned with the
                    // library file unchanged.
                    k.Melding = string.Format(T("LH_BRON_TE_GROOT", "de nieuwe versie is {0}, meer dan {1}; de vorige blijft in gebruik"),
                        Fmt(new FileInfo(tmp).Length), Fmt(ObneVio.BriefpapierBron.Maximum()));
                    ObneVio.BriefpapierBron.Schrijf(libFile, k);
                    ObneVio.BriefpapierBron.Log("te groot, niet overgenomen: " + Path.GetFileName(libFile) + " <- " + bron);
                    return false;
                }
            }
            finally { try { if (libDoc != doc) dpl.RemoveDocument(libDoc); } catch { } try { dpl.RemoveDocument(doc); } catch { } }

            try
            {
                // Altijd vervangen, ook als de nieuwe versie zwaarder is.
                if (!ObneVio.BriefpapierBron.VervangKopie(libFile, File.ReadAllBytes(tmp))) return false;

                // After replacing, the link is refreshed from the source: hash of its bytes, size
                // and write time, new seen and switched times, a cleared message and the new flag
                // reset.
                FileInfo fi = new FileInfo(bron);
                k.Hash = ObneVio.BriefpapierBron.Md5(File.ReadAllBytes(bron));
                k.Grootte = fi.Length;
                k.Gewijzigd = fi.LastWriteTimeUtc;
                k.Gezien = DateTime.UtcNow;
                k.Gewisseld = DateTime.UtcNow;
                k.Nieuw = false;
                k.Melding = "";
                // Stores a page re-chosen above; otherwise the stored page is kept.
                if (pagina != k.Pagina) k.Pagina = pagina;
                // A key is derived from the source path only when none is set, so an existing key
                // is never replaced.
                if (string.IsNullOrEmpty(k.Sleutel)) k.Sleutel = ObneVio.Synchronisatiemappen.Draagbaar(bron);
                ObneVio.BriefpapierBron.Schrijf(libFile, k);
                ObneVio.BriefpapierBron.Log("bijgewerkt: " + Path.GetFileName(libFile) + " <- " + bron + " (" + Fmt(new FileInfo(libFile).Length) + ")");
                return true;
            }
            catch { return false; }
            finally { try { File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Een bronbestand zonder vragen in de bibliotheek opnemen en koppelen.
        /// Retourneert het pad in de bibliotheek, of null.
        /// </summary>
        public static string ImporteerStil(PDFLibrary dpl, string tempDir, string bron, bool bedrijfsmap)
        {
            // A null owner keeps availability failures silent; this method reports only through
            // the log.
            if (!Beschikbaar(null, bron)) return null;

            if (dpl.LoadFromFile(bron, "") != 1) return null;
            int doc = dpl.SelectedDocument();
            string tmp = Path.Combine(tempDir, "lh_stil.pdf");
            try
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                // Only image compaction runs: no page choice, white-area analysis, timing or
                // guideline check, so a multi-page source is saved with all its pages.
                Briefpapierbeelden(dpl, doc);
                if (dpl.SaveToFile(tmp) != 1 || !File.Exists(tmp)) return null;

                // Only the hard maximum applies; a larger file is logged and skipped.
                if (new FileInfo(tmp).Length > ObneVio.BriefpapierBron.Maximum())
                {
                    ObneVio.BriefpapierBron.Log("te groot, niet overgenomen: " + bron + " (" + Fmt(new FileInfo(tmp).Length) + ")");
                    return null;
                }
            }
            finally { try { dpl.RemoveDocument(doc); } catch { } }

            try
            {
                string bibliotheek = CopyToLibrary(tmp, Path.GetFileNameWithoutExtension(bron));
                // Links only when the returned library file has no link yet, so an identical file
                // found by CopyToLibrary keeps its existing link. The new link is marked direct,
                // page 0, no white removal, with bedrijfsmap passed through.
                if (bibliotheek != null && ObneVio.BriefpapierBron.Lees(bibliotheek) == null)
                {
                    ObneVio.BriefpapierBron.Koppel(bibliotheek, bron, true, 0, false, bedrijfsmap);
                    ObneVio.BriefpapierBron.Log("nieuw in de bibliotheek: " + Path.GetFileName(bibliotheek) + " <- " + bron);
                }
                return bibliotheek;
            }
            finally { try { File.Delete(tmp); } catch { } }
        }

        /// <summary>Menselijk leesbare grootte (KB of MB).</summary>
        public static string Fmt(long bytes)
        {
            // 1 MB and up shows one decimal, e.g. 1572864 gives 1.5 MB; below that whole KB, e.g.
            // 512000 gives 500 KB, and 1048575 rounds to 1024 KB. The decimal separator follows
            // the current culture.
            if (bytes >= 1048576) return (bytes / (double)1048576).ToString("0.0") + " MB";
            return (bytes / (double)1024).ToString("0") + " KB";
        }

        /// <summary>
        /// Returns an existing library file with identical content when there is one, otherwise
        /// copies to a free name derived from baseName; both paths get EnsureLibraryFile.
        /// </summary>
        private static string CopyToLibrary(string tmpFile, string baseName)
        {
            // Creates the library folder on first use; no effect when it already exists.
            Directory.CreateDirectory(LibraryDir);

            // Een gelijk bestand staat al in de bibliotheek: dat gebruiken.
            string gelijk = ObneVio.BriefpapierBron.ZoekGelijke(File.ReadAllBytes(tmpFile));
            if (gelijk != null) { LetterheadWriter.EnsureLibraryFile(gelijk); return gelijk; }

            string dest = ObneVio.BriefpapierBron.VrijeNaam(baseName);
            // File.Copy is called without overwrite and so throws if dest already exists; the
            // exception reaches the caller.
            File.Copy(tmpFile, dest);
            LetterheadWriter.EnsureLibraryFile(dest);
            return dest;
        }

        /// <summary>
        /// MD5 of the file's bytes as dash-separated hex pairs, the format BitConverter.ToString
        /// produces.
        /// </summary>
        private static string Md5Of(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                return BitConverter.ToString(md5.ComputeHash(fs));
        }

        /// <summary>Inhouds-hash; zie BriefpapierBron.InhoudsHash.</summary>
        public static string InhoudsHash(string path)
        {
            // Passes straight through to BriefpapierBron.
            return ObneVio.BriefpapierBron.InhoudsHash(path);
        }

        /// <summary>Render een pagina naar een afbeelding, via een tijdelijke JPEG.</summary>
        public static Image RenderPage(PDFLibrary dpl, int docId, int page, string tempDir, int dpi)
        {
            // One fixed JPEG name per temp folder; a leftover is deleted first, errors ignored.
            string tmp = Path.Combine(tempDir, "lh_render.jpg");
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            try
            {
                // The renderer DLL beside the executable is set before each render, and docId is
                // selected because rendering acts on the selected document.
                dpl.SetDPLRFileName(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evriza_render.dll"));
                dpl.SelectDocument(docId);
                dpl.SelectRenderer(3);
                dpl.SetJPEGQuality(85);
                // A return other than 1 or a missing output file gives null.
                if (dpl.RenderPageToFile(dpi, page, 1, tmp) != 1 || !File.Exists(tmp)) return null;

                // The decoded image is copied into a new Bitmap so the returned image no longer
                // needs the file stream closed here; any exception also yields null.
                using (FileStream fs = new FileStream(tmp, FileMode.Open, FileAccess.Read))
                using (Image img = Image.FromStream(fs))
                    return new Bitmap(img);
            }
            catch { return null; }
        }

        // ── Paginakeuze-dialoog: toont de pagina's van een briefpapierbestand ──
        private sealed class PageChoiceDialog : Form
        {
            private readonly PictureBox _pic = new PictureBox();
            private readonly NumericUpDown _num = new NumericUpDown();
            /// <summary>
            /// Document and temp folder used only to render previews; the dialog does not remove
            /// the document.
            /// </summary>
            private readonly PDFLibrary _dpl;
            private readonly int _doc;
            private readonly string _tempDir;

            public static int Choose(IWin32Window owner, PDFLibrary dpl, int doc, int pages, string tempDir)
            {
                // OK returns the spinner value, kept within 1..pages by its range; any other
                // result returns 0.
                using (PageChoiceDialog d = new PageChoiceDialog(dpl, doc, pages, tempDir))
                    return d.ShowDialog(owner) == DialogResult.OK ? (int)d._num.Value : 0;
            }

            private PageChoiceDialog(PDFLibrary dpl, int doc, int pages, string tempDir)
            {
                _dpl = dpl; _doc = doc; _tempDir = tempDir;
                Text = string.Format(T("lh_imp_multi_title", "Bestand heeft {0} pagina's"), pages);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(300, 360);

                Label lbl = new Label();
                lbl.Text = T("lh_imp_multi_text", "Briefpapier is altijd één pagina. Welke pagina wil je gebruiken?");
                lbl.SetBounds(12, 10, 276, 32);

                _pic.SetBounds(75, 46, 150, 212);
                _pic.SizeMode = PictureBoxSizeMode.Zoom;
                _pic.BackColor = Color.White;
                _pic.BorderStyle = BorderStyle.FixedSingle;

                Label lblPg = new Label();
                lblPg.Text = T("lh_imp_multi_page", "Pagina:");
                lblPg.SetBounds(75, 268, 60, 20);
                _num.SetBounds(140, 266, 60, 21);
                _num.Minimum = 1; _num.Maximum = pages; _num.Value = 1;
                // Each change of the page number renders a new preview.
                _num.ValueChanged += (s, e) => { ShowPage(); };

                Button btnOk = new Button();
                btnOk.Text = T("lh_imp_multi_use", "Deze pagina gebruiken");
                btnOk.SetBounds(12, 306, 170, 28);
                btnOk.DialogResult = DialogResult.OK;

                Button btnCancel = new Button();
                btnCancel.Text = T("lh_cancel", "Annuleren");
                btnCancel.SetBounds(192, 306, 96, 28);
                btnCancel.DialogResult = DialogResult.Cancel;

                Controls.AddRange(new Control[] { lbl, _pic, lblPg, _num, btnOk, btnCancel });
                AcceptButton = btnOk; CancelButton = btnCancel;

                // The first preview is rendered when the dialog is shown, not in the constructor.
                Shown += (s, e) => { ShowPage(); };
            }

            private void ShowPage()
            {
                // Renders at 96 dpi; when rendering fails img is null and the box is cleared.
                Image img = RenderPage(_dpl, _doc, (int)_num.Value, _tempDir, 96);
                Image old = _pic.Image;
                _pic.Image = img;
                // The previous preview is disposed after it is replaced, since RenderPage returns
                // a new Bitmap each time.
                if (old != null) old.Dispose();
            }
        }

        /// <summary>
        /// Keuze-dialoog bij een groot wit vlak in het briefpapier.
        /// </summary>
        internal sealed class WhiteRectDialog : Form
        {
            /// <summary>
            /// Answer codes returned by Ask; Import tests 0 and 1 and treats anything else as keep.
            /// </summary>
            public const int FIX = 1;
            public const int KEEP = 2;
            public const int CANCEL = 0;
            /// <summary>
            /// Starts at 0 (CANCEL), so closing the window other than by a button returns cancel.
            /// </summary>
            private int _answer;

            public static int Ask(IWin32Window owner)
            {
                return Ask(owner,
                    T("lh_wr_title", "Briefpapier is niet doorzichtig"),
                    T("lh_wr_text", "Er zit een groot wit achtergrondvlak in deze PDF. Dat bedekt alles wat eronder ligt — en op wit papier voegt het niets toe.\n\nEvriza kan het witte vlak veilig verwijderen; de rest van het ontwerp blijft ongewijzigd."));
            }

            public static int Ask(IWin32Window owner, string title, string text)
            {
                using (WhiteRectDialog d = new WhiteRectDialog(title, text))
                {
                    d.ShowDialog(owner);
                    return d._answer;
                }
            }

            private WhiteRectDialog(string title, string text)
            {
                Text = title;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(380, 186);

                Label lbl = new Label();
                lbl.Text = text;
                lbl.SetBounds(12, 10, 356, 86);

                Button btnFix = new Button();
                btnFix.Text = T("lh_wr_fix", "Wit vlak verwijderen (aanbevolen)");
                btnFix.SetBounds(12, 102, 356, 28);
                btnFix.Click += (s, e) => { _answer = FIX; Close(); };

                Button btnKeep = new Button();
                btnKeep.Text = T("lh_wr_keep", "Zo laten");
                btnKeep.SetBounds(12, 136, 175, 28);
                btnKeep.Click += (s, e) => { _answer = KEEP; Close(); };

                Button btnCancel = new Button();
                btnCancel.Text = T("lh_cancel", "Annuleren");
                btnCancel.SetBounds(193, 136, 175, 28);
                btnCancel.Click += (s, e) => { _answer = CANCEL; Close(); };

                Controls.AddRange(new Control[] { lbl, btnFix, btnKeep, btnCancel });
                // Enter presses the removal button; Escape presses cancel, whose Click handler
                // sets the answer.
                AcceptButton = btnFix; CancelButton = btnCancel;
            }
        }

        private sealed class SizeDialog : Form
        {
            /// <summary>
            /// Answer codes; Import treats 0 as cancel, 1 as shrink and anything else as keep.
            /// </summary>
            public const int SHRINK = 1;
            public const int KEEP = 2;
            public const int CANCEL = 0;
            /// <summary>
            /// Default 0 makes closing via the title bar count as cancel.
            /// </summary>
            private int _answer;

            public static int Ask(IWin32Window owner, long size, long limit)
            {
                using (SizeDialog d = new SizeDialog(size, limit))
                {
                    d.ShowDialog(owner);
                    return d._answer;
                }
            }

            private SizeDialog(long size, long limit)
            {
                Text = T("LH_IMP_GROOT_TITEL", "Zwaar briefpapier");
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(360, 190);

                Label lbl = new Label();
                // Shows the current size and the guideline, both formatted by Fmt.
                lbl.Text = string.Format(T("LH_IMP_GROOT_TEKST", "{0}: elke PDF met dit briefpapier wordt ongeveer zoveel groter (richtlijn: {1}).\n\nVerkleinen maakt het bestand lichter, maar tekst en lijnen in afbeeldingen worden dan zichtbaar zachter. Het origineel blijft ongewijzigd."),
                    Fmt(size), Fmt(limit));
                lbl.SetBounds(12, 10, 336, 90);

                Button btnShrink = new Button();
                btnShrink.Text = T("LH_IMP_GROOT_VERKLEIN", "Verkleinen en gebruiken");
                btnShrink.SetBounds(12, 140, 165, 28);
                btnShrink.Click += (s, e) => { _answer = SHRINK; Close(); };

                Button btnKeep = new Button();
                btnKeep.Text = T("LH_IMP_GROOT_HOUDEN", "Zo gebruiken (aanbevolen)");
                // The keep button sits above the other two and is the accept button, so Enter
                // keeps the file unchanged.
                btnKeep.SetBounds(12, 106, 336, 28);
                btnKeep.Click += (s, e) => { _answer = KEEP; Close(); };

                Button btnCancel = new Button();
                btnCancel.Text = T("lh_cancel", "Annuleren");
                btnCancel.SetBounds(183, 140, 165, 28);
                btnCancel.Click += (s, e) => { _answer = CANCEL; Close(); };

                Controls.AddRange(new Control[] { lbl, btnKeep, btnShrink, btnCancel });
                AcceptButton = btnKeep; CancelButton = btnCancel;
            }
        }
    }
}
