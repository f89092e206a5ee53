using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using PDFLibrary = DebenuPDFLibraryDLL1611.PDFLibrary;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Het documentmodel van de nieuwe weergave: één open PDF (per tabblad een
    /// <see cref="Toestand"/>), de geplaatste objecten per pagina, de gezamenlijke
    /// geschiedenis van document- en objectstappen, en alles wat naar de PDF-motor
    /// (015, PDFLibrary) gaat. De werkversie van het document staat als bytes in de
    /// toestand; elke bewerking laadt die in de motor, past hem aan en bewaart hem
    /// weer, zodat ongedaan maken niet meer is dan een vorige versie terugzetten.
    /// </summary>
    public sealed partial class DocumentController : IDisposable
    {
        /// <summary>De stand van één document: wat een tabblad bewaart terwijl een ander in beeld is.</summary>
        public sealed class Toestand
        {
            public string Pad;
            public bool Gewijzigd;
            /// <summary>
            /// 1-based; kept within the page count by ZetData.
            /// </summary>
            public int Pagina = 1;

            internal string Wachtwoord;
            internal byte[] Data;                 // de werkversie, zonder versleuteling
            internal bool WasVersleuteld;
            internal Beveiligingswens Beveiligd;  // de beveiliging van het bestand, voor gewoon opslaan
            internal readonly Dictionary<int, List<PdfOverlayObject>> Overlays = new Dictionary<int, List<PdfOverlayObject>>();
            internal readonly Dictionary<int, OverlayCanvas.History> Geschiedenis = new Dictionary<int, OverlayCanvas.History>();
            internal readonly List<DocStap> DocTerug = new List<DocStap>();
            internal readonly List<DocStap> DocVooruit = new List<DocStap>();
            internal readonly List<Stap> Terug = new List<Stap>();
            internal readonly List<Stap> Vooruit = new List<Stap>();
            internal readonly List<PaginaInfo> Paginas = new List<PaginaInfo>();
            internal readonly Dictionary<int, List<RegelTreffer>> Regels = new Dictionary<int, List<RegelTreffer>>();
            internal readonly Dictionary<int, List<BlokTreffer>> Blokken = new Dictionary<int, List<BlokTreffer>>();
            internal WatermerkInstelling Watermerk;
            internal bool Ondertekend, OndertekendBevestigd;
            /// <summary>
            /// 0, 1 or 2, as set by OnderzoekBijOpenen.
            /// </summary>
            internal int Xfa;
            internal readonly List<TalbeNia.PDFLibrary.VeldWaarde> VeldWijzigingen = new List<TalbeNia.PDFLibrary.VeldWaarde>();
            internal bool AlleenVelden = true;    // sinds openen alleen velden ingevuld
            internal string BriefpapierSet;       // toegepaste set, of null
            internal int BriefpapierStap = -1;    // aantal documentstappen vóór het toepassen
            internal GeplaatsteHandtekening Apart;
            internal double[] AparteRect;
            internal bool OmslagenTonen = true;
            internal int OmslagInBeeld;           // weergavenummer van de omslag in beeld, 0 = een documentpagina
        }

        /// <summary>Eén stap in de geschiedenis: een documentbewerking, of een stap van de objecten op een pagina.</summary>
        public sealed class Stap
        {
            public bool Document;
            public OverlayCanvas.History Objecten;
            internal string Wat;
            internal int Pagina;
        }

        internal sealed class DocStap
        {
            public byte[] Data;
            public Dictionary<int, List<PdfOverlayObject>> Overlays;
            public string Wat;
            public int Pagina;
        }

        internal sealed class PaginaInfo
        {
            public double Breedte, Hoogte;       // ongedraaid, in punten
            public double X0, Y0;                // linksonder van het paginavak
            /// <summary>
            /// Always 0..359 after VulPaginaInfo.
            /// </summary>
            public int Draaiing;
        }

        private readonly PDFLibrary _dpl;
        private readonly string _temp;
        private Toestand _t = LegeToestand();
        private bool _weg;

        public event EventHandler DocumentGewijzigd;
        public event EventHandler ObjectenGewijzigd;
        public event EventHandler PaginaGewijzigd;
        public event EventHandler GeschiedenisGewijzigd;

        /// <summary>Vraagt het openwachtwoord: (bestandsnaam, nogmaals) → wachtwoord, of null bij annuleren.</summary>
        public Func<string, bool, string> VraagWachtwoord;

        public DocumentController()
        {
            _dpl = new PDFLibrary(Path.Combine(Program.DllDir ?? "", "Evriza.dll"));
            _dpl.UnlockKey("");
            // One folder per process keeps the temporary files of separate instances apart.
            // Dispose deletes the whole folder.
            _temp = Path.Combine(Path.GetTempPath(), "PDFixer", "ui2_" + System.Diagnostics.Process.GetCurrentProcess().Id);
            try { Directory.CreateDirectory(_temp); } catch (Exception) { }
        }

        /// <summary>De gedeelde motor (ook voor briefpapier, het oefenbestand en de velden).</summary>
        public PDFLibrary Bibliotheek { get { return _dpl; } }
        public string TempMap { get { return _temp; } }

        /// <summary>
        /// A document counts as open exactly when there is a working copy.
        /// </summary>
        public bool IsOpen { get { return _t.Data != null; } }
        public string BestandsPad { get { return _t.Pad; } }
        public string BestandsNaam { get { return string.IsNullOrEmpty(_t.Pad) ? "" : Path.GetFileNameWithoutExtension(_t.Pad); } }
        public string Openwachtwoord { get { return _t.Wachtwoord; } }
        public bool Gewijzigd { get { return IsOpen && _t.Gewijzigd; } }

        /// <summary>Werk dat nog niet in het bestand op schijf zit: bewerkingen, objecten of een watermerk.</summary>
        public bool HeeftOngebakkenWerk
        {
            // Pages whose object lists are empty do not count as unsaved work.
            get { return IsOpen && (_t.Gewijzigd || _t.Overlays.Values.Any(l => l.Count > 0) || _t.Watermerk != null); }
        }

        // ------------------------------------------------------------------
        // Openen en sluiten.

        public bool Open(string pad, string wachtwoord)
        {
            if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) return false;
            if (System.Threading.SynchronizationContext.Current != null)
            {
                // The window context is captured when opening from a thread that has one, so that
                // later notifications from background threads can be sent back to it.
                _ui = System.Threading.SynchronizationContext.Current;
                _uiDraad = System.Threading.Thread.CurrentThread.ManagedThreadId;
            }
            byte[] data;
            bool versleuteld;
            int rechten;
            string pw = wachtwoord ?? "";
            bool nogmaals = false;
            // This repeats until the file reads. It returns false for a failure that is not a
            // password problem, when there is no prompt, or when the user cancels.
            while (true)
            {
                if (LeesBestand(pad, pw, out data, out versleuteld, out rechten)) break;
                if (!versleuteld || VraagWachtwoord == null) return false;
                // Only the very first prompt, when no password was passed in and none has been
                // tried, asks without "again". Once a supplied password has failed, the prompt
                // says so.
                if (string.IsNullOrEmpty(pw) && wachtwoord == null) { }
                else nogmaals = true;
                pw = VraagWachtwoord(Path.GetFileName(pad), nogmaals);
                if (pw == null) return false;
                nogmaals = true;
            }
            var t = new Toestand { Pad = pad, Data = data, Wachtwoord = versleuteld ? pw : null, WasVersleuteld = versleuteld };
            // De rechten blijven bij opslaan; het eigenaarswachtwoord is niet bekend.
            if (versleuteld) t.Beveiligd = new Beveiligingswens { Openwachtwoord = pw, Rechten = rechten };
            VulPaginaInfo(t);
            // A document without readable pages is refused before anything is swapped, so the
            // current document stays as it was.
            if (t.Paginas.Count == 0) return false;
            OnderzoekBijOpenen(t, pad);
            // The old document's caches are released only after the new one opened successfully.
            LaatCachesLos(_t);
            _t = t;
            MeldDocument();
            return true;
        }

        /// <summary>Een bestand lezen als onversleutelde werkversie, met de rechten van een versleuteld bestand.
        /// Geeft false met versleuteld = true als het wachtwoord niet klopt.</summary>
        private bool LeesBestand(string pad, string wachtwoord, out byte[] data, out bool versleuteld, out int rechten)
        {
            data = null; versleuteld = false; rechten = 0;
            int id = 0;
            // The lock covers the whole try, so the finally that removes the loaded document also
            // runs while the engine is held.
            lock (_dpl)
            try
            {
                try
                {
                    // The file is read here first only to learn whether it is encrypted and which
                    // permissions it carries. A wrong password throws PdfPasswordException, which
                    // the catch below turns into versleuteld = true.
                    var d = TalbeNia.PdfDocument.LoadFile(pad, wachtwoord ?? "");
                    versleuteld = d.WasEncrypted;
                    if (versleuteld) rechten = d.SourceCrypto.Permissions;
                }
                catch (Exception ex)
                {
                    // Alleen een wachtwoord dat niet klopt maakt het versleuteld; wat de motor niet kan laden, is geen PDF.
                    versleuteld = ex is TalbeNia.Cos.PdfPasswordException;
                    return false;
                }
                if (_dpl.LoadFromFile(pad, wachtwoord ?? "") != 1) return false;
                id = _dpl.SelectedDocument();
                // The working copy is kept decrypted. That is why Laad can load it again later
                // without the open password.
                if (versleuteld) _dpl.Decrypt();
                data = BewaarGeselecteerd();
                return data != null;
            }
            catch (Exception ex) { Ui2Log.Fout("openen " + pad, ex); return false; }
            finally { if (id != 0) Verwijder(id); }
        }

        private void OnderzoekBijOpenen(Toestand t, string pad)
        {
            try
            {
                var info = TalbeNia.Signing.OndertekeningScan.Onderzoek(pad, t.Wachtwoord);
                // A failed scan counts as not signed.
                t.Ondertekend = info != null && info.Aantal > 0;
            }
            catch (Exception) { t.Ondertekend = false; }
            MetDocument(t.Data, dpl =>
            {
                // 0 = no XFA, 1 = XFA, 2 = when XfaZonderVelden reports true.
                t.Xfa = !dpl.HeeftXfa() ? 0 : dpl.XfaZonderVelden() ? 2 : 1;
                return false;
            });
        }

        public void Sluit()
        {
            LaatCachesLos(_t);
            _t = LegeToestand();
            MeldDocument();
        }

        /// <summary>Een tabblad op de achtergrond sluiten: zijn plaatjes en bestanden loslaten.</summary>
        public void SluitAchtergrond(Toestand t)
        {
            if (t == null) return;
            LaatCachesLos(t);
            // Without data, this state reads as not open if it is ever made current again.
            t.Data = null;
            t.DocTerug.Clear(); t.DocVooruit.Clear();
            t.Overlays.Clear();
        }

        public static Toestand LegeToestand() { return new Toestand(); }

        /// <summary>Wat er nu open staat, voor het tabblad dat naar de achtergrond gaat.</summary>
        public Toestand BewaarToestand() { return _t; }

        public void ZetToestand(Toestand t) { ZetToestand(t, true); }

        public void ZetToestand(Toestand t, bool melden)
        {
            _t = t ?? LegeToestand();
            // A state that has data but no page information gets it filled in before use.
            if (_t.Data != null && _t.Paginas.Count == 0) VulPaginaInfo(_t);
            if (melden) MeldDocument();
        }

        /// <summary>De gelezen regels en blokken van een toestand vrijgeven (ze worden weer gelezen als ze nodig zijn).</summary>
        public static void LaatCachesLos(Toestand t)
        {
            if (t == null) return;
            t.Regels.Clear();
            t.Blokken.Clear();
        }

        /// <summary>Terug naar het bestand op schijf; zelf weer ongedaan te maken.</summary>
        public void HerlaadVanSchijf()
        {
            if (!IsOpen || string.IsNullOrEmpty(_t.Pad) || !File.Exists(_t.Pad)) return;
            byte[] data; bool versleuteld; int rechten;
            if (!LeesBestand(_t.Pad, _t.Wachtwoord ?? "", out data, out versleuteld, out rechten)) return;
            // The reload is recorded as an undoable step before the objects are cleared below, so
            // undoing it also restores them.
            ZetData(data, "Terugzetten", HuidigePagina, true);
            _t.Overlays.Clear();
            _t.Geschiedenis.Clear();
            _t.Watermerk = null;
            _t.BriefpapierSet = null;
            _t.VeldWijzigingen.Clear();
            _t.AlleenVelden = true;
            // ZetData marked the document changed; after a reload it matches the file again.
            _t.Gewijzigd = false;
            MeldDocument();
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_weg) return;
            _weg = true;
            LaatCachesLos(_t);
            try { _dpl.ReleaseLibrary(); } catch (Exception) { }
            try { if (Directory.Exists(_temp)) Directory.Delete(_temp, true); } catch (Exception) { }
        }

        // ------------------------------------------------------------------
        // De motor: laden, bewerken en weer bewaren.

        private string TijdelijkBestand(string naam)
        {
            // The folder is created again in case it has been removed since construction.
            try { Directory.CreateDirectory(_temp); } catch (Exception) { }
            // Eight characters of a new GUID keep simultaneous temporary files from colliding.
            return Path.Combine(_temp, naam + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf");
        }

        /// <summary>Het geselecteerde motordocument als bytes.</summary>
        private byte[] BewaarGeselecteerd()
        {
            string pad = TijdelijkBestand("werk");
            try
            {
                // Anything other than 1 is treated as failure and gives null.
                if (_dpl.SaveToFile(pad) != 1) return null;
                return File.ReadAllBytes(pad);
            }
            finally { try { File.Delete(pad); } catch (Exception) { } }
        }

        private void Verwijder(int id)
        {
            try { _dpl.RemoveDocument(id); } catch (Exception) { }
        }

        /// <summary>Laadt bytes in de motor en selecteert ze; geeft het document-id of 0.</summary>
        private int Laad(byte[] data)
        {
            string pad = TijdelijkBestand("laad");
            try
            {
                File.WriteAllBytes(pad, data);
                if (_dpl.LoadFromFile(pad, "") != 1) return 0;
                int id = _dpl.SelectedDocument();
                // Every freshly loaded copy gets the same origin and unit settings before a
                // handler sees it.
                _dpl.SetOrigin(0);
                _dpl.SetMeasurementUnits(0);
                return id;
            }
            catch (Exception ex) { Ui2Log.Fout("laden in de motor", ex); return 0; }
            finally { try { File.Delete(pad); } catch (Exception) { } }
        }

        /// <summary>
        /// Voert een handeling uit op een kopie van data in de motor. Geeft de nieuwe
        /// bytes als de handeling true geeft, anders null.
        /// </summary>
        private byte[] MetDocument(byte[] data, Func<PDFLibrary, bool> handeling)
        {
            if (data == null) return null;
            // De motor is gedeeld: de tekstherkenning gebruikt hem op een achtergronddraad terwijl het venster tekent.
            lock (_dpl)
            {
                int id = Laad(data);
                if (id == 0) return null;
                try
                {
                    // A handler that returns false leaves no new version. OnderzoekBijOpenen
                    // relies on this to read without changing anything.
                    if (!handeling(_dpl)) return null;
                    // The handler may have selected another engine document, so this one is
                    // reselected before its bytes are saved.
                    _dpl.SelectDocument(id);
                    return BewaarGeselecteerd();
                }
                catch (Exception ex) { Ui2Log.Fout("bewerking in de motor", ex); return null; }
                finally { Verwijder(id); }
            }
        }

        /// <summary>Een documentbewerking: uitvoeren, als stap vastleggen en melden.</summary>
        private bool Wijzig(string wat, int pagina, Func<PDFLibrary, bool> handeling)
        {
            if (!IsOpen) return false;
            byte[] nieuw = MetDocument(_t.Data, handeling);
            if (nieuw == null) return false;
            // Any document change, not only field filling, clears this.
            _t.AlleenVelden = false;
            ZetData(nieuw, wat, pagina, true);
            MeldDocument();
            return true;
        }

        /// <summary>Nieuwe werkversie; met stap = true kan dat ongedaan worden gemaakt.</summary>
        private void ZetData(byte[] nieuw, string wat, int pagina, bool stap)
        {
            if (stap)
            {
                // The step keeps the previous bytes and a copy of each page's object list. The
                // lists are new, but the objects in them are shared with the current state.
                _t.DocTerug.Add(new DocStap { Data = _t.Data, Overlays = KopieOverlays(_t.Overlays), Wat = wat, Pagina = pagina });
                // A new step makes the redo steps meaningless.
                _t.DocVooruit.Clear();
                NieuweStap(new Stap { Document = true, Wat = wat, Pagina = pagina });
            }
            _t.Data = nieuw;
            _t.Gewijzigd = true;
            // Cached lines and blocks belong to the old bytes and are read again on demand.
            LaatCachesLos(_t);
            VulPaginaInfo(_t);
            // Keeps the current page within range when pages disappear. It never goes below 1,
            // even with zero pages.
            if (_t.Pagina > _t.Paginas.Count) _t.Pagina = Math.Max(1, _t.Paginas.Count);
        }

        private static Dictionary<int, List<PdfOverlayObject>> KopieOverlays(Dictionary<int, List<PdfOverlayObject>> van)
        {
            var d = new Dictionary<int, List<PdfOverlayObject>>();
            foreach (var kv in van) d[kv.Key] = new List<PdfOverlayObject>(kv.Value);
            return d;
        }

        private void VulPaginaInfo(Toestand t)
        {
            t.Paginas.Clear();
            if (t.Data == null) return;
            try
            {
                var d = TalbeNia.PdfDocument.Load(t.Data);
                foreach (var p in d.Pages)
                {
                    // Normalises any rotation to 0..359, for example -90 becomes 270.
                    var info = new PaginaInfo { Breedte = p.WidthPoints, Hoogte = p.HeightPoints, Draaiing = ((p.Rotate % 360) + 360) % 360 };
                    var box = p.CropBox ?? p.MediaBox;
                    if (box != null && box.Count >= 4)
                    {
                        // The box corners may be given in either order, so the minimum is taken:
                        // [612 792 0 0] gives X0 = 0, Y0 = 0. If this fails, both stay 0.
                        try { info.X0 = Math.Min(box.NumAt(0), box.NumAt(2)); info.Y0 = Math.Min(box.NumAt(1), box.NumAt(3)); } catch (Exception) { }
                    }
                    t.Paginas.Add(info);
                }
            }
            catch (Exception ex) { Ui2Log.Fout("pagina's lezen", ex); }
        }

        // ------------------------------------------------------------------
        // Meldingen.

        private System.Threading.SynchronizationContext _ui;
        private int _uiDraad;

        /// <summary>Meldingen gaan naar de draad van het venster (tekstherkenning werkt op de achtergrond).</summary>
        private bool OpAndereDraad(Action melding)
        {
            // Without a captured window context, or when already on the window thread, the
            // notification runs directly.
            if (_ui == null || System.Threading.Thread.CurrentThread.ManagedThreadId == _uiDraad) return false;
            // Post is asynchronous: handlers run later on the window thread, not before this
            // method returns.
            _ui.Post(_ => melding(), null);
            return true;
        }

        private void MeldDocument()
        {
            // The method passes itself along so that the whole notification is repeated on the
            // window thread.
            if (OpAndereDraad(MeldDocument)) return;
            var h = DocumentGewijzigd; if (h != null) h(this, EventArgs.Empty);
            var g = GeschiedenisGewijzigd; if (g != null) g(this, EventArgs.Empty);
        }

        private void MeldPagina()
        {
            if (OpAndereDraad(MeldPagina)) return;
            var h = PaginaGewijzigd; if (h != null) h(this, EventArgs.Empty);
        }

        private void MeldGeschiedenis()
        {
            if (OpAndereDraad(MeldGeschiedenis)) return;
            var g = GeschiedenisGewijzigd; if (g != null) g(this, EventArgs.Empty);
        }

        /// <summary>De geplaatste objecten zijn veranderd (verplaatst, toegevoegd, weg).</summary>
        public void OverlaysGewijzigd()
        {
            if (!IsOpen) return;
            _t.Gewijzigd = true;
            var h = ObjectenGewijzigd; if (h != null) h(this, EventArgs.Empty);
        }
    }
}
