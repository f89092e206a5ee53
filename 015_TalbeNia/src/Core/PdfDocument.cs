/*
 * Holds a PDF as a map from object number to object plus generations and a trailer, either loaded
 * through PdfParser or created with one blank page. A page list is built lazily by walking the
 * page tree from the catalog, passing MediaBox, CropBox, Rotate and Resources down to the leaves,
 * and is cached until InvalidatePages. Saving refreshes the trailer ID, stamps the producer,
 * strips signatures and, after SetEncryption, adds an Encrypt object only for the write before
 * handing everything to PdfWriter. New objects take numbers from _nextNum, which Load moves past
 * the highest loaded number.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>
    /// One flattened page with values inherited along the tree; Dict is the page dictionary itself,
    /// so edits on it change the document.
    /// </summary>
    public sealed class PdfPage
    {
        public int ObjNum;                          // 0 als de pagina niet via een ref bereikt is
        public PdfDict Dict;
        public PdfArray MediaBox;
        public PdfArray CropBox;                    // evt null
        public int Rotate;                          // 0,90,180,270 (geërfd)
        public PdfObject Resources;
        /// <summary>
        /// Abs keeps the size positive when the box corners come in reverse order.
        /// </summary>
        public double WidthPoints  { get { return Math.Abs(MediaBox.NumAt(2) - MediaBox.NumAt(0)); } }
        public double HeightPoints { get { return Math.Abs(MediaBox.NumAt(3) - MediaBox.NumAt(1)); } }
    }

    public sealed class PdfDocument
    {
        /// <summary>
        /// Sorted by object number; Gens holds the generation for every number added through Load
        /// or AddObject.
        /// </summary>
        public readonly SortedDictionary<int, PdfObject> Objects = new SortedDictionary<int, PdfObject>();
        public readonly Dictionary<int, int> Gens = new Dictionary<int, int>();
        public PdfDict Trailer = new PdfDict();
        public readonly List<string> Warnings = new List<string>();
        public PdfCrypto SourceCrypto { get; private set; }
        public bool WasEncrypted { get; private set; }
        public PdfObject BronEncrypt { get; private set; }   // Encrypt ná laden — decrypteerstatus vast-leggen

        /// <summary>
        /// Null means BuildPages runs on the next access to Pages.
        /// </summary>
        private List<PdfPage> _pages;
        /// <summary>
        /// Set by SetEncryption and read only in Save, where the dictionary becomes an object just
        /// for the length of the write.
        /// </summary>
        private PdfCrypto _saveCrypto;
        private PdfDict _saveEncDict;

        public static PdfDocument Load(byte[] data)
        {
            return Load(data, "");
        }

        public static PdfDocument Load(byte[] data, string password)
        {
            ParsedFile f = PdfParser.Parse(data, password);
            var doc = new PdfDocument();
            foreach (var kv in f.Objects) doc.Objects[kv.Key] = kv.Value;
            foreach (var kv in f.Gens) doc.Gens[kv.Key] = kv.Value;
            doc.Trailer = f.Trailer;
            doc.Warnings.AddRange(f.Warnings);
            doc.WasEncrypted = f.WasEncrypted;
            doc.SourceCrypto = f.Crypto;
            // Moving Encrypt out of the trailer means a later Save writes unencrypted output
            // unless SetEncryption is called.
            doc.BronEncrypt = doc.Trailer.Get("Encrypt");   // ná laden: decrypteerstatus is vast-gelegd
            doc.Trailer.Remove("Encrypt");
            // One past the highest loaded number, so AddObject never overwrites a loaded object.
            foreach (int n in doc.Objects.Keys)
                if (n >= doc._nextNum) doc._nextNum = n + 1;
            doc.BuildPages();
            return doc;
        }

        public static PdfDocument LoadFile(string path)
        {
            return Load(System.IO.File.ReadAllBytes(path), "");
        }

        public static PdfDocument LoadFile(string path, string password)
        {
            return Load(System.IO.File.ReadAllBytes(path), password);
        }

        /// <summary>
        /// On a fresh document this gives page 1, page tree 2 and catalog 3; the page's Parent is
        /// set once the tree object has its number.
        /// </summary>
        public static PdfDocument CreateNew(double widthPt, double heightPt)
        {
            var doc = new PdfDocument();
            var page = new PdfDict();
            page.Set("Type", new PdfName("Page"));
            page.Set("MediaBox", new PdfArray(0, 0, widthPt, heightPt));
            page.Set("Resources", new PdfDict());
            int pageNum = doc.AddObject(page);
            var pages = new PdfDict();
            pages.Set("Type", new PdfName("Pages"));
            var kids = new PdfArray();
            kids.Add(new PdfRef(pageNum, 0));
            pages.Set("Kids", kids);
            pages.Set("Count", new PdfNumber(1));
            int pagesNum = doc.AddObject(pages);
            page.Set("Parent", new PdfRef(pagesNum, 0));
            var catalog = new PdfDict();
            catalog.Set("Type", new PdfName("Catalog"));
            catalog.Set("Pages", new PdfRef(pagesNum, 0));
            int catNum = doc.AddObject(catalog);
            doc.Trailer.Set("Root", new PdfRef(catNum, 0));
            doc.BuildPages();
            return doc;
        }

        /// <summary>
        /// Numbers only increase here and the generation is always 0; only the encryption branch of
        /// Save hands a number back by decrementing _nextNum.
        /// </summary>
        public int AddObject(PdfObject o)
        {
            int n = _nextNum++;
            Objects[n] = o;
            Gens[n] = 0;
            return n;
        }

        /// <summary>
        /// Dereferencing goes through Refs.Deref against this document's Objects.
        /// </summary>
        public PdfObject Resolve(PdfObject o)
        {
            return Refs.Deref(Objects, o);
        }

        public PdfDict ResolveDict(PdfObject o)
        {
            return Resolve(o) as PdfDict;
        }

        public PdfDict Catalog
        {
            get { return ResolveDict(Trailer.Get("Root")); }
        }

        /// <summary>
        /// Concatenates a page's content streams, whether Contents is one stream or an array; a
        /// newline after each keeps operators at stream boundaries from merging. A stream that
        /// fails to decode adds its raw bytes, non-stream entries are skipped, and missing Contents
        /// gives an empty array.
        /// </summary>
        public byte[] PageContentBytes(PdfDict pageDict)
        {
            var sb = new List<byte>();
            var contents = Resolve(pageDict.Get("Contents"));
            var streams = new List<PdfObject>();
            if (contents is PdfArray) streams.AddRange(((PdfArray)contents).Items);
            else if (contents is PdfStream) streams.Add(contents);
            foreach (var so in streams)
            {
                var s = Resolve(so) as PdfStream;
                if (s == null) continue;
                try { sb.AddRange(s.GetDecoded(Resolve)); } catch (Exception) { sb.AddRange(s.Raw); }
                sb.Add((byte)'\n');
            }
            return sb.ToArray();
        }

        /// <summary>
        /// When Info is missing or doesn't resolve to a dictionary, a new empty one is added and
        /// linked, replacing any existing Info entry.
        /// </summary>
        public PdfDict EnsureInfo()
        {
            var info = ResolveDict(Trailer.Get("Info"));
            if (info == null)
            {
                info = new PdfDict();
                int n = AddObject(info);
                Trailer.Set("Info", new PdfRef(n, 0));
            }
            return info;
        }

        // ---- paginaboom ----
        public List<PdfPage> Pages
        {
            get
            {
                // Rebuilt after InvalidatePages, which callers need after editing the page tree.
                if (_pages == null) BuildPages();
                return _pages;
            }
        }

        public int PageCount
        {
            get { return Pages.Count; }
        }

        public void InvalidatePages()
        {
            _pages = null;
        }

        /// <summary>
        /// With no catalog or page root the list stays empty; defB, 612 × 792 points, is used for
        /// leaves that inherit no MediaBox.
        /// </summary>
        private void BuildPages()
        {
            _pages = new List<PdfPage>();
            var cat = Catalog;
            if (cat == null) return;
            var rootRef = cat.Get("Pages");
            var root = ResolveDict(rootRef);
            if (root == null) return;
            var defB = new PdfArray(0, 0, 612, 792);
            Walk(rootRef, root, null, null, 0, null, defB, new HashSet<int>(), 0);
        }

        /// <summary>
        /// Depth-first walk collecting leaves in document order. Inherited values come from the
        /// parent and are replaced by the node's own entries, so the nearest ancestor wins. Only
        /// referenced nodes enter visited, so a node reached twice by reference, through a cycle or
        /// a repeated kid, is walked once; beyond depth 64 descent stops.
        /// </summary>
        private void Walk(PdfObject nodeRef, PdfDict node, PdfArray mediaBox, PdfArray cropBox, int rotate, PdfObject resources, PdfArray defaultBox, HashSet<int> visited, int depth)
        {
            if (node == null || depth > 64) return;
            var r = nodeRef as PdfRef;
            if (r != null && !visited.Add(r.Num)) return;     // cyclus
            var mb = Resolve(node.Get("MediaBox")) as PdfArray ?? mediaBox;
            var cb = Resolve(node.Get("CropBox")) as PdfArray ?? cropBox;
            var res = node.Get("Resources") ?? resources;
            var rotNum = Resolve(node.Get("Rotate")) as PdfNumber;
            int rot = rotNum != null ? rotNum.Int : rotate;
            string type = node.NameValue("Type");
            var kidsRaw = Resolve(node.Get("Kids"));
            // A node counts as a page when typed Page, or when untyped and without Kids.
            if (type == "Page" || (type == null && kidsRaw == null))
            {
                // Rotate is folded into 0–359 and rounded down to a multiple of 90: −90 gives 270,
                // 100 gives 90.
                int r6 = ((rot % 360) + 360) % 360;
                r6 = (r6 / 90) * 90;
                var pg = new PdfPage
                {
                    ObjNum = r != null ? r.Num : 0,
                    Dict = node,
                    MediaBox = mb ?? defaultBox,
                    CropBox = cb,
                    Rotate = r6,
                    Resources = res
                };
                _pages.Add(pg);
                return;
            }
            // Kids that isn't an array ends this branch; each kid walks with this node's values as
            // its inheritance.
            var kids = kidsRaw as PdfArray;
            if (kids == null) return;
            foreach (var kref in kids.Items)
            {
                var kd = ResolveDict(kref);
                Walk(kref, kd, mb, cb, rot, res, defaultBox, visited, depth + 1);
            }
        }

        // ---- encryptie vastleggen ----
        public void SetEncryption(string ownerPwd, string userPwd, int strength, int permissions)
        {
            // PdfCrypto.ForWriting receives the ID's first part; VerversId keeps that part, so the
            // key made now still matches at Save.
            byte[] id = EnsureId();
            _saveCrypto = PdfCrypto.ForWriting(ownerPwd, userPwd, strength, permissions, id, out _saveEncDict);
        }

        /// <summary>
        /// Only save-time settings are cleared; BronEncrypt and SourceCrypto keep the loaded state.
        /// </summary>
        public void ClearEncryption()
        {
            _saveCrypto = null;
            _saveEncDict = null;
        }

        public bool VersleuteltBijOpslaan
        {
            get { return _saveCrypto != null; }
        }

        // Het eerste ID-deel blijft staan (de versleutelsleutel hangt ervan af),
        // het tweede ID-deel wordt bij elke opslag nieuw.
        private void VerversId()
        {
            byte[] id0 = EnsureId();
            var id1 = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(id1);
            Trailer.Set("ID", new PdfArray(new PdfString(id0, true), new PdfString(id1, true)));
        }

        private byte[] EnsureId()
        {
            // An existing non-empty first part is reused as is; otherwise 16 random bytes become
            // both parts, the second a separate copy.
            var idArr = Trailer.Get("ID") as PdfArray;
            if (idArr != null && idArr.Count > 0)
            {
                var first = idArr[0] as PdfString;
                if (first != null && first.Bytes.Length > 0) return first.Bytes;
            }
            var id = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(id);
            var s = new PdfString(id, true);
            Trailer.Set("ID", new PdfArray(s, new PdfString((byte[])id.Clone(), true)));
            return id;
        }

        // ---- opslaan ----
        public byte[] Save()
        {
            return Save(false);
        }

        // tussenbeeld voor weergave: zonder nieuw kenmerk, zonder handtekeningen
        // op te ruimen en zonder versleuteling
        public byte[] SaveVoorWeergave()
        {
            StempelProducent();
            // Writes without crypto (number −1) or brotli and skips VerversId and
            // RemoveSignatures, yet the producer stamp and any new Info object stay in the
            // document.
            return PdfWriter.Write(Objects, Gens, Trailer, null, -1, false);
        }

        // neemt de bibliotheekversie op in de Producer van de documentinfo
        public void StempelProducent()
        {
            try
            {
                var info = EnsureInfo();
                var prev = Resolve(info.Get("Producer")) as PdfString;
                // ZetIn gets the previous Producer text, or an empty string when there is none or
                // it isn't a string.
                info.Set("Producer", new PdfString(Bibliotheekversie.ZetIn(prev != null ? prev.Text : "")));
            }
            catch (Exception)
            {
                // de producer-regel is sieraad — gaat het mis, dan gewoon zonder verdergaan
            }
        }

        // Verwijdert handtekeningvelden uit het AcroForm en uit de pagina-annotaties,
        // samen met de objecten van hun handtekeningwaarden.
        public int RemoveSignatures()
        {
            // act counts only signature fields found in AcroForm Fields; signatures found only
            // among annotations are removed but not counted.
            int act = 0;
            try
            {
                var cat = Catalog;
                if (cat == null) return 0;

                // sigvelden en hun sig-V-dicts
                var sigVelden = new Dictionary<int, bool>();
                // Used as a set of object numbers to delete at the end: signature field objects
                // and their V values found on either pass.
                var teVerwijderenNr = new Dictionary<int, bool>();
                var form = ResolveDict(cat.Get("AcroForm"));
                if (form != null)
                {
                    var fields = Resolve(form.Get("Fields")) as PdfArray;
                    if (fields != null)
                    {
                        var bewaard = new PdfArray();
                        foreach (PdfObject f in fields.Items)
                        {
                            var fd = ResolveDict(f);
                            // Non-signature fields are copied into bewaard in their original
                            // order.
                            if (IsHandtekening(fd))
                            {
                                act++;
                                var fr = f as PdfRef;
                                if (fr != null)
                                {
                                    sigVelden[fr.Num] = true;
                                    teVerwijderenNr[fr.Num] = true;             // het sigveld zelf
                                }
                                var fv = fd != null ? fd.Get("V") as PdfRef : null;
                                if (fv != null) teVerwijderenNr[fv.Num] = true; // ook zijn sig-V
                            }
                            else bewaard.Add(f);
                        }
                        // Fields is replaced only when something was removed; SigFlags goes, and
                        // an AcroForm left without fields is removed from the catalog.
                        if (act > 0)
                        {
                            form.Set("Fields", bewaard);
                            form.Remove("SigFlags");
                            if (bewaard.Count == 0) cat.Remove("AcroForm");
                        }
                    }
                }
                foreach (var pg in Pages)
                {
                    var annots = Resolve(pg.Dict.Get("Annots")) as PdfArray;
                    if (annots != null)
                    {
                        var bewaard = new PdfArray();
                        foreach (PdfObject a in annots.Items)
                        {
                            var ar = a as PdfRef;
                            // An annotation referring to a removed field object is dropped
                            // outright, since field and widget share that object; others are
                            // tested on their own dictionary.
                            if (ar != null && sigVelden.ContainsKey(ar.Num)) continue;
                            var ad = ResolveDict(a);
                            if (IsHandtekening(ad)) { if (ar != null) teVerwijderenNr[ar.Num] = true; var av = ad != null ? ad.Get("V") as PdfRef : null; if (av != null) teVerwijderenNr[av.Num] = true; }
                            else bewaard.Add(a);
                        }
                        // Annots is rewritten only when its count changed.
                        if (bewaard.Count != annots.Count) pg.Dict.Set("Annots", bewaard);
                    }
                }
                // een niet-verwijderde Perms zegt met haar MDP-signature dat er een handtekening is
                if (act > 0) cat.Remove("Perms");
                // het vervallen sig-V-object en wat het sleept (DocMDP, ByteRange-contents) —
                // anders houdt het oude objectnummer een handtekening in het bestand vast
                foreach (var vn in teVerwijderenNr)
                {
                    // Deletion waits until both passes are done so the annotation checks can still
                    // resolve the field and its V.
                    Objects.Remove(vn.Key);
                    Gens.Remove(vn.Key);
                }
            }
            catch (Exception)
            {
                // opruimen mag het opslaan niet tegenhouden
            }
            // Failures are swallowed; edits already made stay, and act reflects what was counted
            // up to that point.
            return act;
        }

        // een veld met FT Sig, of een dict waarvan de V een handtekeningwaarde is
        // (met ByteRange en Contents)
        private bool IsHandtekening(PdfDict d)
        {
            // V is resolved, so a signature value held directly or by reference both count.
            if (d == null) return false;
            if (d.NameValue("FT") == "Sig") return true;
            var v = ResolveDict(d.Get("V"));
            return v != null && v.Get("ByteRange") != null && v.Get("Contents") != null;
        }

        public byte[] Save(bool brotli)
        {
            // Een opgeslagen bestand krijgt een nieuw tweede ID-deel; het eerste blijft,
            // want de versleuteling haalt datzelfde kenmerk uit de trailer.
            VerversId();
            // The producer stamp and signature removal run on every Save and change the in-memory
            // document, not just the output.
            StempelProducent();
            RemoveSignatures();
            if (_saveCrypto != null)
            {
                // eerst een eventuele oude Encrypt-verwijzing uit de trailer weghalen
                Trailer.Remove("Encrypt");
                // The Encrypt dictionary takes the next free number, which the writer receives
                // together with the crypto.
                int encNum = AddObject(_saveEncDict);
                Trailer.Set("Encrypt", new PdfRef(encNum, 0));
                try
                {
                    return PdfWriter.Write(Objects, Gens, Trailer, _saveCrypto, encNum, brotli);
                }
                finally
                {
                    // Undoes the addition even when writing throws: object, generation and trailer
                    // entry go and _nextNum steps back, so repeated saves reuse the same number
                    // and the in-memory document stays unencrypted.
                    Objects.Remove(encNum);
                    Gens.Remove(encNum);
                    Trailer.Remove("Encrypt");
                    _nextNum--;
                }
            }
            // Without SetEncryption the writer gets no crypto, so output is unencrypted even when
            // the source was encrypted.
            return PdfWriter.Write(Objects, Gens, Trailer, null, -1, brotli);
        }

        public void SaveFile(string path)
        {
            // Saves without brotli.
            System.IO.File.WriteAllBytes(path, Save());
        }

        public void SaveFile(string path, bool brotli)
        {
            System.IO.File.WriteAllBytes(path, Save(brotli));
        }

        /// <summary>
        /// Numbering starts at 1; Load raises it past the loaded numbers.
        /// </summary>
        private int _nextNum = 1;
    }
}
