/*
 * Turns a PDF byte array into a ParsedFile holding the trailer, the object table, generation
 * numbers, warnings and crypto state. Parse builds a private instance whose cursor P walks the
 * shared buffer D. Run first follows the startxref chain of classic tables and xref streams into
 * _xref. It then sets up decryption from the trailer's /Encrypt and loads every listed object,
 * extracting compressed ones from their object streams. If any step throws, or the merged trailer
 * has no /Root, RebuildByScan walks the whole buffer for object headers and trailer dictionaries
 * instead. The parse helpers read at P and leave P just after what they consumed, so callers must
 * position P before calling them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TalbeNia.Cos
{
    /// <summary>
    /// Robuuste, zelfstandige PDF-parser: de startxref-keten wordt
    /// gevolgd, maar ontbreekt hij of is hij corrupt dan wordt het hele bestand opnieuw
    /// doorzocht op "n m obj"-kopregels en "trailer"-sleutelwoorden.
    /// </summary>
    public sealed class PdfParser
    {
        /// <summary>
        /// Input buffer; for an object-stream sub-parser it holds the decoded stream contents
        /// instead of the file.
        /// </summary>
        private readonly byte[] D;
        /// <summary>
        /// Shared read cursor into D. Almost every helper moves it, and SeekObjectStart moves it as
        /// a side effect, so routines that jump around set P again before parsing.
        /// </summary>
        private int P;

        /// <summary>
        /// Result returned by Parse. Its Trailer collects keys from every trailer merged, and the
        /// first value seen for a key wins.
        /// </summary>
        private readonly ParsedFile R = new ParsedFile();
        /// <summary>
        /// Maps object number to location. Type 1 entries hold a byte offset in A and the
        /// generation in B; type 2 entries hold the object stream number in A and the index within
        /// it in B. The first entry recorded for a number is kept, and because the chain is read
        /// newest first, that is the latest revision.
        /// </summary>
        private readonly Dictionary<int, XEntry> _xref = new Dictionary<int, XEntry>();
        /// <summary>
        /// Object number of an indirect /Encrypt dictionary, or -1 when it is direct or absent;
        /// that object is never passed to DecryptObject.
        /// </summary>
        private int _encryptObjNum = -1;
        /// <summary>
        /// Example: five bytes before the header make this 5, so a stated offset of 100 is also
        /// tried at 105.
        /// </summary>
        private int _headerDelta; // positie van de %PDF-kop (voorafgaande bytes verschuiven de offsets)

        private PdfParser(byte[] data, string password)
        {
            D = data;
            // A null password becomes the empty string before it reaches PdfCrypto.
            _password = password ?? "";
        }

        /// <summary>
        /// Parses with the empty password.
        /// </summary>
        public static ParsedFile Parse(byte[] data)
        {
            return Parse(data, "");
        }

        /// <summary>
        /// Each call uses a fresh instance, so no cursor or xref state is carried between files.
        /// Throws PdfException when no catalog can be found, and lets PdfPasswordException through.
        /// </summary>
        public static ParsedFile Parse(byte[] data, string password)
        {
            var p = new PdfParser(data, password);
            p.Run();
            return p.R;
        }

        // ---------------------------------------------------------------------
        // Hoofdverloop
        // ---------------------------------------------------------------------

        private void Run()
        {
            // Computed first because SeekObjectStart uses it for every xref and object offset.
            _headerDelta = FindHeaderDelta();
            bool ok = false;
            try
            {
                long off = FindStartXref();
                // The visited set stops looping /Prev or /XRefStm links from recursing forever.
                ReadXrefChain(off, new HashSet<long>());
                // Must run after the chain is read, because /Encrypt and /ID come from the merged
                // trailer and an indirect /Encrypt needs its xref entry. It must also run before
                // objects are loaded, so that they are decrypted as they are read.
                SetupDecryption();
                LoadObjectsFromXref();
                // A chain that parses cleanly but yields no /Root still counts as failed and
                // triggers the scan.
                ok = R.Trailer.Has("Root");
            }
            catch (PdfPasswordException)
            {
                throw; // wachtwoord-fout niet verbergen achter een scan-poging
            }
            catch (Exception e)
            {
                // Any other failure is turned into a warning. Objects already loaded stay in R,
                // and the scan may overwrite them.
                R.Warnings.Add("xref-keten onbruikbaar (" + e.Message + "); volledige scan");
            }
            if (!ok)
            {
                // The chain may have failed before decryption was reached. Trying again here lets
                // the scan decrypt objects as it finds them, using whatever entries _xref already
                // holds.
                if (_crypto == null && R.Trailer.Has("Encrypt")) TrySetupDecryption();
                RebuildByScan();
                // Still no catalog after the scan, so there is nothing usable to return.
                if (!R.Trailer.Has("Root"))
                    throw new PdfException("Geen /Root (Catalog) gevonden");
            }
        }

        // ---------------------------------------------------------------------
        // Versleuteling
        // ---------------------------------------------------------------------

        private PdfCrypto _crypto;
        private readonly string _password;

        /// <summary>
        /// Builds _crypto from the /Encrypt entry of the merged trailer and the first /ID string.
        /// It does nothing when already set up or when the trailer has no /Encrypt. An indirect
        /// /Encrypt is parsed directly from its offset, because the object table may not be loaded
        /// yet, and only type 1 entries are accepted.
        /// </summary>
        private void SetupDecryption()
        {
            if (_crypto != null) return;
            PdfObject encObj = R.Trailer.Get("Encrypt");
            if (encObj == null) return;
            PdfDict enc;
            if (encObj is PdfRef)
            {
                _encryptObjNum = ((PdfRef)encObj).Num;
                XEntry e;
                if (!_xref.TryGetValue(_encryptObjNum, out e) || e.Type != 1)
                    throw new PdfException("/Encrypt-object niet vindbaar");
                long off = SeekObjectStart(e.A);
                P = (int)off;
                int odum, ogen;
                enc = ParseIndirectHere(out odum, out ogen) as PdfDict;
            }
            else
            {
                enc = encObj as PdfDict;
            }
            if (enc == null) throw new PdfException("/Encrypt is geen dictionary");
            // Without a usable first /ID string, an empty byte array is passed.
            byte[] id0 = new byte[0];
            PdfArray idArr = R.Trailer.Get("ID") as PdfArray;
            if (idArr != null && idArr.Count > 0)
            {
                PdfString s0 = idArr[0] as PdfString;
                if (s0 != null) id0 = s0.Bytes;
            }
            // DirectResolve is passed because the object table may not exist yet, so any reference
            // inside the encryption dictionary resolves to PdfNull instead of being followed.
            _crypto = PdfCrypto.ForReading(enc, id0, _password, DirectResolve);
            R.WasEncrypted = true;
            R.Crypto = _crypto;
        }

        /// <summary>
        /// Same as SetupDecryption, but a missing or malformed /Encrypt only adds a warning. A
        /// password failure is still rethrown so the caller sees it.
        /// </summary>
        private void TrySetupDecryption()
        {
            try
            {
                SetupDecryption();
            }
            catch (PdfPasswordException)
            {
                throw;
            }
            catch (Exception e)
            {
                R.Warnings.Add("versleuteling niet in te stellen: " + e.Message);
            }
        }

        /// <summary>
        /// Resolver for use before the object table exists: direct values pass through unchanged,
        /// while references and null become PdfNull.
        /// </summary>
        private PdfObject DirectResolve(PdfObject o)
        {
            if (o == null) return PdfNull.Instance;
            return (o is PdfRef) ? PdfNull.Instance : o;
        }

        /// <summary>
        /// Werkelijke bytepositie van een object of xref-sectie: eerst wordt de opgegeven
        /// <paramref name="offset"/> geprobeerd, daarna dezelfde offset verschoven met de
        /// positie van de %PDF-kop.
        /// </summary>
        private long SeekObjectStart(long offset)
        {
            // First tries the offset exactly as written.
            if (offset >= 0 && offset < D.Length)
            {
                P = (int)offset;
                SkipWs();
                // A position is accepted only if, after whitespace and comments, it starts with
                // 'xref' or looks like a 'num gen obj' header.
                if (Match(P, "xref") || LooksLikeObjHeader(P)) return offset;
            }
            // Retries with the header shift for files that have bytes before %PDF. Example: header
            // at 5 and stated offset 100, so 105 is tested.
            long shifted = offset + _headerDelta;
            if (_headerDelta != 0 && shifted >= 0 && shifted < D.Length)
            {
                P = (int)shifted;
                SkipWs();
                if (Match(P, "xref") || LooksLikeObjHeader(P)) return shifted;
            }
            // Neither candidate matched; the unshifted offset is returned, and the caller's parse
            // decides what happens next.
            return offset;
        }

        /// <summary>
        /// Requires at least one digit followed by whitespace. The generation digits may be absent
        /// here, so '12 obj' also passes. Comments between the parts are not skipped, unlike in
        /// SkipWs.
        /// </summary>
        private bool LooksLikeObjHeader(int pos)
        {
            // "num gen obj" toetsen zonder de eigenlijke parser (die P maakt)
            int i = pos;
            while (i < D.Length && Lexing.IsDigit(D[i])) i++;
            if (i == pos || i >= D.Length || !Lexing.IsWs(D[i])) return false;
            while (i < D.Length && Lexing.IsWs(D[i])) i++;
            while (i < D.Length && Lexing.IsDigit(D[i])) i++;
            while (i < D.Length && Lexing.IsWs(D[i])) i++;
            return Match(i, "obj");
        }

        /// <summary>
        /// Checks positions 0 through 1024 for %PDF and returns 0 when there is none, which turns
        /// off the shifted retry. For input shorter than four bytes lim is negative and the loop
        /// does not run.
        /// </summary>
        private int FindHeaderDelta()
        {
            int lim = Math.Min(D.Length - 4, 1024);
            for (int i = 0; i <= lim; i++)
                if (D[i] == (byte)'%' && D[i + 1] == (byte)'P' && D[i + 2] == (byte)'D' && D[i + 3] == (byte)'F')
                    return i;
            return 0;
        }

        /// <summary>
        /// Scans backwards over at most the last 2048 bytes, so the last startxref keyword is the
        /// one found. The integer after it is the offset of the newest xref section.
        /// </summary>
        private long FindStartXref()
        {
            int from = Math.Max(0, D.Length - 2048);
            // D.Length - 9 is the last position where the nine-byte keyword fits.
            for (int i = D.Length - 9; i >= from; i--)
            {
                if (Match(i, "startxref"))
                {
                    P = i + 9;
                    SkipWs();
                    return ReadInteger();
                }
            }
            throw new PdfException("startxref niet gevonden");
        }

        /// <summary>
        /// Compares bytes with the string's characters. Out-of-range positions return false instead
        /// of throwing, so callers may probe near either end of D.
        /// </summary>
        private bool Match(int pos, string s)
        {
            if (pos < 0 || pos + s.Length > D.Length) return false;
            for (int k = 0; k < s.Length; k++)
                if (D[pos + k] != (byte)s[k]) return false;
            return true;
        }

        // ---------------------------------------------------------------------
        // Xref-ketens (klassiek + xref-streams + hybride)
        // ---------------------------------------------------------------------

        private void ReadXrefChain(long offset, HashSet<long> visited)
        {
            if (!visited.Add(offset)) return; // cyclus
            // The visited set is keyed on the stated offset, not the shifted one.
            long actualOffset = SeekObjectStart(offset);
            P = (int)actualOffset;
            SkipWs();
            // A classic table starts with 'xref'; anything else is parsed as an indirect xref
            // stream object.
            if (Match(P, "xref")) ReadClassicXref(visited);
            else ReadXrefStream(visited);
        }

        private void ReadClassicXref(HashSet<long> visited)
        {
            P += 4; // 'xref'
            // Reads 'start count' subsections until the trailer keyword.
            while (true)
            {
                SkipWs();
                if (Match(P, "trailer")) { P += 7; break; }
                // Example: '0 6' covers objects 0 through 5, each followed by one 'offset gen
                // kind' entry.
                int start = (int)ReadInteger();
                int count = (int)ReadInteger();
                for (int i = 0; i < count; i++)
                {
                    SkipWs();
                    long off = ReadInteger();
                    int gen = (int)ReadInteger();
                    SkipWs();
                    // Only 'n' (in use) entries are recorded; other kinds, such as free entries,
                    // are skipped.
                    byte kind = D[P++];
                    int objNum = start + i;
                    // An existing entry is kept. Sections are read from newest to oldest through
                    // /Prev, so the first one seen is the current revision.
                    if (kind == (byte)'n' && !_xref.ContainsKey(objNum))
                        _xref[objNum] = new XEntry { Type = 1, A = off, B = gen };
                }
            }
            SkipWs();
            PdfDict tr = ParseValue() as PdfDict;
            if (tr == null) throw new PdfException("trailer-dictionary ontbreekt");
            // Merged before the links are followed, so the newest trailer's keys take priority.
            MergeTrailer(tr);
            PdfObject xrefStm = tr.Get("XRefStm");
            // In a hybrid file /XRefStm is followed before /Prev, so its entries outrank those of
            // older classic sections.
            if (xrefStm is PdfNumber) ReadXrefChain(((PdfNumber)xrefStm).Long, visited);
            PdfObject prev = tr.Get("Prev");
            if (prev is PdfNumber) ReadXrefChain(((PdfNumber)prev).Long, visited);
        }

        private void ReadXrefStream(HashSet<long> visited)
        {
            int d1, d2;
            // The stream object sits at P, which ReadXrefChain has positioned.
            PdfStream s = ParseIndirectHere(out d1, out d2) as PdfStream;
            if (s == null) throw new PdfException("xref-stream verwacht op deze positie");
            // Decoded with DirectResolve, because references in the xref stream's own dictionary
            // cannot be resolved through an object table yet.
            byte[] data = s.GetDecoded(DirectResolve);
            PdfArray W = s.Dict.Get("W") as PdfArray;
            if (W == null || W.Count < 3) throw new PdfException("xref-stream zonder /W");
            int w0 = (int)W.NumAt(0), w1 = (int)W.NumAt(1), w2 = (int)W.NumAt(2);
            // /W gives the byte width of each of the three fields per row. Widths above 8 would
            // not fit in a long.
            if (w0 < 0 || w0 > 8 || w1 < 0 || w1 > 8 || w2 < 0 || w2 > 8)
                throw new PdfException("ongeldige /W in xref-stream");
            // Example: /W [1 2 1] gives four-byte rows.
            int rowLen = w0 + w1 + w2;
            if (rowLen <= 0) throw new PdfException("ongeldige /W in xref-stream");
            // /Size is used only when /Index is absent, giving the single range from 0 to Size-1.
            int size = s.Dict.IntValue("Size", 0);
            List<int> ranges = new List<int>();
            PdfArray index = s.Dict.Get("Index") as PdfArray;
            if (index != null)
            {
                // /Index holds pairs of first object number and count.
                foreach (PdfObject o in index.Items) ranges.Add(((PdfNumber)o).Int);
            }
            else
            {
                ranges.Add(0);
                ranges.Add(size);
            }
            int pos = 0;
            // Rows are consumed in sequence across all ranges, so pos is not reset per range. Rows
            // beyond the decoded data are not read.
            for (int r = 0; r + 1 < ranges.Count; r += 2)
            {
                int first = ranges[r], count = ranges[r + 1];
                for (int i = 0; i < count && pos + rowLen <= data.Length; i++, pos += rowLen)
                {
                    // A zero width for the type field makes every row type 1.
                    long typ = (w0 == 0) ? 1 : ReadField(data, pos, w0);
                    long f2 = ReadField(data, pos + w0, w1);
                    long f3 = ReadField(data, pos + w0 + w1, w2);
                    int objNum = first + i;
                    // Same newest-wins rule as the classic table.
                    if (_xref.ContainsKey(objNum)) continue;
                    // Type 1 gives offset and generation, and type 2 gives object stream number
                    // and index. Type 0 and any other value add no entry.
                    if (typ == 1) _xref[objNum] = new XEntry { Type = 1, A = f2, B = (int)f3 };
                    else if (typ == 2) _xref[objNum] = new XEntry { Type = 2, A = f2, B = (int)f3 };
                }
            }
            MergeTrailer(s.Dict);
            PdfObject prev = s.Dict.Get("Prev");
            // Only /Prev is followed here; /XRefStm is handled from a classic trailer.
            if (prev is PdfNumber) ReadXrefChain(((PdfNumber)prev).Long, visited);
        }

        /// <summary>
        /// Reads a big-endian unsigned value of len bytes; len 0 yields 0. Example: bytes 01 2C
        /// read as 300.
        /// </summary>
        private static long ReadField(byte[] d, int pos, int len)
        {
            long v = 0;
            for (int i = 0; i < len; i++) v = (v << 8) | d[pos + i];
            return v;
        }

        /// <summary>
        /// Decrypts in place, keyed by object number and generation. Raw data of /Type /XRef
        /// streams is left alone, but strings in every stream dictionary and in any other object
        /// are decrypted.
        /// </summary>
        private void DecryptObject(PdfObject o, int num, int gen)
        {
            if (o is PdfStream)
            {
                PdfStream s = (PdfStream)o;
                if (s.Dict.NameValue("Type") != "XRef")
                    s.Raw = _crypto.Decrypt(s.Raw, num, gen);
                DecryptContainer(s.Dict, num, gen);
            }
            else
            {
                DecryptContainer(o, num, gen);
            }
        }

        /// <summary>
        /// Walks dictionaries and arrays depth-first and replaces each string's bytes. Names,
        /// numbers and references are left unchanged.
        /// </summary>
        private void DecryptContainer(PdfObject o, int num, int gen)
        {
            PdfDict d = o as PdfDict;
            if (d != null)
            {
                // Iterates over a copy of the item list.
                foreach (KeyValuePair<string, PdfObject> kv in new List<KeyValuePair<string, PdfObject>>(d.Items))
                {
                    PdfString s = kv.Value as PdfString;
                    if (s != null) s.Bytes = _crypto.Decrypt(s.Bytes, num, gen);
                    else DecryptContainer(kv.Value, num, gen);
                }
                return;
            }
            PdfArray a = o as PdfArray;
            if (a != null)
            {
                for (int i = 0; i < a.Count; i++)
                {
                    PdfString s = a[i] as PdfString;
                    if (s != null) s.Bytes = _crypto.Decrypt(s.Bytes, num, gen);
                    else DecryptContainer(a[i], num, gen);
                }
            }
        }

        /// <summary>
        /// Copies keys into R.Trailer only when they are absent, so the first trailer merged wins.
        /// Keys that describe a single section or stream are dropped: links, type, /W, /Index,
        /// filters and length. Document-level entries such as /Root, /Info, /Encrypt and /ID
        /// remain.
        /// </summary>
        private void MergeTrailer(PdfDict t)
        {
            foreach (KeyValuePair<string, PdfObject> kv in t.Items)
            {
                if (kv.Key == "Prev" || kv.Key == "XRefStm" || kv.Key == "Type" || kv.Key == "W"
                    || kv.Key == "Index" || kv.Key == "Filter" || kv.Key == "DecodeParms" || kv.Key == "Length")
                    continue;
                if (!R.Trailer.Has(kv.Key)) R.Trailer.Set(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Works in two passes. First every type 1 entry is parsed from its offset; then type 2
        /// entries are grouped per object stream and extracted. The order is required because
        /// LoadObjStm looks up the container stream in R.Objects.
        /// </summary>
        private void LoadObjectsFromXref()
        {
            foreach (KeyValuePair<int, XEntry> kv in _xref)
            {
                if (kv.Value.Type != 1) continue;
                try
                {
                    long off = SeekObjectStart(kv.Value.A);
                    P = (int)off;
                    int num, gen;
                    PdfObject o = ParseIndirectHere(out num, out gen);
                    // On a mismatch the object is stored under the number actually found, not the
                    // xref key.
                    if (num != kv.Key)
                        R.Warnings.Add("objectnummer op offset wijkt af: verwacht " + kv.Key + ", gevonden " + num);
                    // The first object stored under a number is kept.
                    if (!R.Objects.ContainsKey(num))
                    {
                        // The encryption dictionary itself is stored without decryption.
                        if (_crypto != null && num != _encryptObjNum) DecryptObject(o, num, gen);
                        R.Objects[num] = o;
                        R.Gens[num] = gen;
                    }
                }
                catch (Exception e)
                {
                    // One unreadable object only adds a warning; loading continues.
                    R.Warnings.Add("object " + kv.Key + " onleesbaar: " + e.Message);
                }
            }
            // Keyed by object stream number; the inner map goes from object number to its index in
            // that stream.
            var byStream = new Dictionary<long, Dictionary<int, int>>();
            foreach (KeyValuePair<int, XEntry> kv in _xref)
            {
                if (kv.Value.Type != 2) continue;
                Dictionary<int, int> inner;
                if (!byStream.TryGetValue(kv.Value.A, out inner))
                {
                    inner = new Dictionary<int, int>();
                    byStream[kv.Value.A] = inner;
                }
                inner[kv.Key] = kv.Value.B;
            }
            foreach (KeyValuePair<long, Dictionary<int, int>> kv in byStream)
            {
                try
                {
                    // Container streams were decrypted as whole objects in the first pass, so
                    // their contents are read as plain data here.
                    LoadObjStm((int)kv.Key, kv.Value);
                }
                catch (Exception e)
                {
                    R.Warnings.Add("object stream " + kv.Key + " onleesbaar: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The stream begins with N pairs of object number and offset relative to /First. A
        /// sub-parser with its own cursor reads that header and then each requested object, taking
        /// only numbers in wanted. Objects already present in R are not replaced.
        /// </summary>
        private void LoadObjStm(int stmNum, Dictionary<int, int> wanted)
        {
            PdfObject so;
            if (!R.Objects.TryGetValue(stmNum, out so)) throw new PdfException("stream-object " + stmNum + " ontbreekt");
            PdfStream s = so as PdfStream;
            if (s == null) throw new PdfException("object " + stmNum + " is geen stream");
            // Resolve can follow references now because the type 1 objects are loaded, so indirect
            // entries in the stream dictionary can be looked up.
            byte[] data = s.GetDecoded(Resolve);
            int n = s.Dict.IntValue("N", 0);
            int first = s.Dict.IntValue("First", 0);
            // Each header pair needs at least two bytes, so an N above half the data length is
            // rejected before the arrays are sized from it.
            if (n < 0 || n > data.Length / 2)
                throw new PdfException("ongeldige /N in object stream " + stmNum);
            // Given the empty password, the sub-parser only reads already-decoded data and
            // decrypts nothing.
            PdfParser sub = new PdfParser(data, "");
            int[] numbers = new int[n];
            int[] offsets = new int[n];
            sub.P = 0;
            for (int i = 0; i < n; i++)
            {
                sub.SkipWs();
                numbers[i] = (int)sub.ReadInteger();
                sub.SkipWs();
                offsets[i] = (int)sub.ReadInteger();
            }
            for (int i = 0; i < n; i++)
            {
                int num = numbers[i];
                if (!wanted.ContainsKey(num) || R.Objects.ContainsKey(num)) continue;
                // Offsets count from /First. Example: First 20 and offset 15 put the object at
                // position 35.
                sub.P = first + offsets[i];
                PdfObject o = sub.ParseValue();
                R.Objects[num] = o;
                // Objects taken from an object stream are recorded with generation 0.
                R.Gens[num] = 0;
            }
        }

        /// <summary>
        /// Follows references through R.Objects by way of Refs.Deref.
        /// </summary>
        private PdfObject Resolve(PdfObject o)
        {
            return Refs.Deref(R.Objects, o);
        }

        // ---------------------------------------------------------------------
        // Herstel door door het bestand te lopen
        // ---------------------------------------------------------------------

        private void RebuildByScan()
        {
            // 1) alle "n m obj"-kopregels
            for (int i = 0; i + 3 < D.Length; i++)
            {
                // Looks for 'obj' followed by whitespace or a delimiter, then walks backwards over
                // the generation and the object number.
                if (D[i] != (byte)'o' || D[i + 1] != (byte)'b' || D[i + 2] != (byte)'j') continue;
                if (i + 3 < D.Length && !Lexing.IsWs(D[i + 3]) && !Lexing.IsDelim(D[i + 3])) continue;
                int j = i - 1;
                while (j >= 0 && Lexing.IsWs(D[j])) j--;
                int genEnd = j + 1;
                while (j >= 0 && Lexing.IsDigit(D[j])) j--;
                int genStart = j + 1;
                // The generation needs at least one digit and whitespace before it.
                if (genStart == genEnd || j < 0 || !Lexing.IsWs(D[j])) continue;
                while (j >= 0 && Lexing.IsWs(D[j])) j--;
                int numEnd = j + 1;
                while (j >= 0 && Lexing.IsDigit(D[j])) j--;
                int numStart = j + 1;
                if (numStart == numEnd) continue;
                // The object number must start at the beginning of the data or after whitespace or
                // a delimiter, so digits attached to a preceding word are rejected.
                if (j >= 0 && !(Lexing.IsWs(D[j]) || Lexing.IsDelim(D[j]))) continue;
                try
                {
                    // Parses from the number itself. A failed parse is ignored, and the scan
                    // resumes at the next byte.
                    P = numStart;
                    int num, gen;
                    PdfObject o = ParseIndirectHere(out num, out gen);
                    if (_crypto != null && num != _encryptObjNum) DecryptObject(o, num, gen);
                    // Later copies overwrite earlier ones, including objects loaded from the xref,
                    // so the last occurrence in the file wins.
                    R.Objects[num] = o;
                    R.Gens[num] = gen;
                    // The entry records the scanned position of the header.
                    _xref[num] = new XEntry { Type = 1, A = numStart, B = gen };
                    i = P - 1; // vanaf het einde van dit object verder
                }
                catch
                {
                }
            }
            // 2) de laatste trailer/XRef-stream-dictionary
            List<PdfDict> trailers = new List<PdfDict>();
            // Collects every trailer dictionary that parses, in file order.
            for (int i = 0; i + 7 < D.Length; i++)
            {
                if (Match(i, "trailer"))
                {
                    try
                    {
                        P = i + 7;
                        SkipWs();
                        PdfDict t = ParseValue() as PdfDict;
                        if (t != null) trailers.Add(t);
                    }
                    catch
                    {
                    }
                }
            }
            // Merged from last to first; because merging keeps the first value, the last trailer
            // in the file takes priority.
            for (int i = trailers.Count - 1; i >= 0; i--) MergeTrailer(trailers[i]);
            if (!R.Trailer.Has("Root"))
            {
                // Used when no trailer names a root. The first /Type /Catalog dictionary met in
                // R.Objects enumeration becomes /Root. Xref stream dictionaries met before it are
                // merged, which can add /Encrypt or /ID.
                foreach (KeyValuePair<int, PdfObject> kv in R.Objects)
                {
                    PdfDict d = kv.Value as PdfDict;
                    if (d != null && d.NameValue("Type") == "Catalog")
                    {
                        R.Trailer.Set("Root", new PdfRef(kv.Key, R.Gens[kv.Key]));
                        break;
                    }
                    PdfStream s = kv.Value as PdfStream;
                    if (s != null && s.Dict.NameValue("Type") == "XRef") MergeTrailer(s.Dict);
                }
            }
            // Handles encryption that was discovered only through the scan. Once set up, all
            // collected objects except the encryption dictionary are decrypted in place. This
            // block is skipped when _crypto already existed, since those objects were decrypted as
            // they were scanned.
            if (_crypto == null && R.Trailer.Has("Encrypt"))
            {
                TrySetupDecryption();
                if (_crypto != null)
                {
                    foreach (KeyValuePair<int, PdfObject> kv in R.Objects)
                        if (kv.Key != _encryptObjNum) DecryptObject(kv.Value, kv.Key, R.Gens[kv.Key]);
                }
            }
        }

        // ---------------------------------------------------------------------
        // Objecten & waarden
        // ---------------------------------------------------------------------

        private PdfObject ParseIndirectHere(out int num, out int gen)
        {
            // Expects 'num gen obj value' at P, optionally followed by stream data; num and gen
            // are returned through the out parameters.
            SkipWs();
            num = (int)ReadInteger();
            gen = (int)ReadInteger();
            SkipWs();
            if (!Match(P, "obj")) throw new PdfException("'obj' verwacht");
            P += 3;
            PdfObject val = ParseValue();
            SkipWs();
            if (Match(P, "stream"))
            {
                PdfDict d = val as PdfDict;
                if (d == null) throw new PdfException("stream zonder dictionary");
                P += 6;
                // Skips the end of line after 'stream', accepting CR LF, LF or a lone CR.
                if (P < D.Length && D[P] == (byte)'\r') P++;
                if (P < D.Length && D[P] == (byte)'\n') P++;
                int start = P;
                byte[] raw = ReadStreamData(d, start);
                return new PdfStream(d, raw);
            }
            return val;
        }

        private byte[] ReadStreamData(PdfDict dict, int start)
        {
            // /Length is trusted only when it is a direct number, stays within D and is followed
            // (after whitespace) by 'endstream'. Otherwise the data runs to the next 'endstream',
            // minus one trailing end of line, and /Length is rewritten to match. P ends after
            // 'endstream' in both cases.
            PdfNumber len = dict.Get("Length") as PdfNumber;
            if (len != null)
            {
                long l = len.Long;
                // Example: start 100 and /Length 50 mean 'endstream' must appear at 150 after any
                // whitespace.
                if (l >= 0 && start + l <= D.Length)
                {
                    int p = (int)(start + l);
                    while (p < D.Length && Lexing.IsWs(D[p])) p++;
                    if (Match(p, "endstream"))
                    {
                        byte[] raw = new byte[l];
                        Array.Copy(D, start, raw, 0, (int)l);
                        P = p + 9;
                        return raw;
                    }
                }
            }
            // lengte niet te vertrouwen: zoek de eerstvolgende endstream
            for (int i = start; i + 9 <= D.Length; i++)
            {
                if (D[i] == (byte)'e' && Match(i, "endstream"))
                {
                    int end = i;
                    // LF is removed first and then CR, so a CR LF before endstream is not counted
                    // as data.
                    if (end > start && D[end - 1] == (byte)'\n') end--;
                    if (end > start && D[end - 1] == (byte)'\r') end--;
                    byte[] raw = new byte[end - start];
                    Array.Copy(D, start, raw, 0, end - start);
                    dict.Set("Length", new PdfNumber(raw.Length));
                    P = i + 9;
                    return raw;
                }
            }
            throw new PdfException("endstream niet gevonden");
        }

        /// <summary>
        /// Dispatches on the first significant byte; '&lt;&lt;' versus a single '&lt;' decides
        /// between dictionary and hex string. Public because it is also called on a sub-parser.
        /// Throws at the end of the data or on an unexpected byte.
        /// </summary>
        public PdfObject ParseValue()
        {
            SkipWs();
            if (P >= D.Length) throw new PdfException("onverwacht einde van bestand");
            byte c = D[P];
            if (c == (byte)'/') return ParseName();
            if (c == (byte)'(') return ParseLiteralString();
            if (c == (byte)'<')
            {
                if (P + 1 < D.Length && D[P + 1] == (byte)'<') return ParseDict();
                return ParseHexString();
            }
            if (c == (byte)'[') return ParseArray();
            if (Lexing.IsDigit(c) || c == (byte)'+' || c == (byte)'-' || c == (byte)'.')
                return ParseNumberOrRef();
            if (Match(P, "true")) { P += 4; return PdfBool.True; }
            if (Match(P, "false")) { P += 5; return PdfBool.False; }
            if (Match(P, "null")) { P += 4; return PdfNull.Instance; }
            throw new PdfException("onverwacht teken '" + (char)c + "' op positie " + P);
        }

        /// <summary>
        /// A non-negative integer may begin a 'num gen R' reference. The method reads ahead for a
        /// second integer and an 'R' followed by whitespace, a delimiter or the end of data. If
        /// that pattern fails, P is restored to just after the first number. Example: '5 0 R' gives
        /// a reference, while '[5 6]' gives the number 5 and leaves 6 for the next read.
        /// </summary>
        private PdfObject ParseNumberOrRef()
        {
            bool isReal;
            double v = ReadNumber(out isReal);
            if (!isReal && v >= 0 && v == Math.Floor(v))
            {
                int save2 = P;
                SkipWs();
                if (P < D.Length && Lexing.IsDigit(D[P]))
                {
                    bool isReal2;
                    double gen = ReadNumber(out isReal2);
                    if (!isReal2)
                    {
                        SkipWs();
                        if (P < D.Length && D[P] == (byte)'R')
                        {
                            if (P + 1 >= D.Length || Lexing.IsWs(D[P + 1]) || Lexing.IsDelim(D[P + 1]))
                            {
                                P++;
                                return new PdfRef((int)v, (int)gen);
                            }
                        }
                    }
                }
                P = save2;
            }
            return new PdfNumber(v, isReal);
        }

        /// <summary>
        /// Reads until whitespace or a delimiter. '#' followed by two hex digits becomes that byte,
        /// so '/A#20B' gives 'A B'; otherwise '#' is kept literally. Each byte maps to one char,
        /// with no UTF-8 decoding.
        /// </summary>
        private PdfName ParseName()
        {
            P++; // '/'
            StringBuilder sb = new StringBuilder();
            while (P < D.Length)
            {
                byte c = D[P];
                if (Lexing.IsWs(c) || Lexing.IsDelim(c)) break;
                P++;
                if (c == (byte)'#' && P + 1 < D.Length)
                {
                    int h1 = Lexing.HexVal(D[P]), h2 = Lexing.HexVal(D[P + 1]);
                    if (h1 >= 0 && h2 >= 0)
                    {
                        sb.Append((char)((h1 << 4) | h2));
                        P += 2;
                        continue;
                    }
                }
                sb.Append((char)c);
            }
            return new PdfName(sb.ToString());
        }

        /// <summary>
        /// Parentheses that balance need no escaping; depth counts them, and only the matching ')'
        /// ends the string. An unescaped CR or CR LF is stored as a single LF. An unterminated
        /// string ends at the end of the data without error.
        /// </summary>
        private PdfString ParseLiteralString()
        {
            P++; // '('
            List<byte> bytes = new List<byte>();
            int depth = 1;
            while (P < D.Length)
            {
                byte c = D[P++];
                if (c == (byte)'\\')
                {
                    if (P >= D.Length) break;
                    byte n = D[P++];
                    switch (n)
                    {
                        // The cases below map the named escapes to their control or punctuation
                        // bytes.
                        case 10: continue; // backslash + LF: regelvoortzetting
                        case (byte)'r':
                            bytes.Add(13);
                            continue;
                        case (byte)'n':
                            bytes.Add(10);
                            continue;
                        case (byte)'t':
                            bytes.Add(9);
                            continue;
                        case (byte)'b':
                            bytes.Add(8);
                            continue;
                        case (byte)'f':
                            bytes.Add(12);
                            continue;
                        case (byte)'(':
                            bytes.Add(40);
                            continue;
                        case (byte)')':
                            bytes.Add(41);
                            continue;
                        case (byte)'\\':
                            bytes.Add(92);
                            continue;
                        // A backslash before CR or CR LF is also a line continuation and adds no
                        // byte.
                        case 13:
                            if (P < D.Length && D[P] == 10) P++;
                            continue;
                    }
                    if (n >= (byte)'0' && n <= (byte)'7')
                    {
                        int v = n - (byte)'0';
                        // Up to three octal digits are read. Example: '\101' gives 65; '\777'
                        // exceeds a byte and the cast keeps 255.
                        for (int k = 0; k < 2 && P < D.Length && D[P] >= (byte)'0' && D[P] <= (byte)'7'; k++)
                            v = v * 8 + (D[P++] - (byte)'0');
                        bytes.Add((byte)v);
                        continue;
                    }
                    // For any other escaped byte the backslash is dropped and the byte kept.
                    bytes.Add(n);
                }
                else if (c == (byte)'(')
                {
                    depth++;
                    bytes.Add(c);
                }
                else if (c == (byte)')')
                {
                    depth--;
                    if (depth == 0) break;
                    bytes.Add(c);
                }
                else if (c == (byte)'\r')
                {
                    if (P < D.Length && D[P] == (byte)'\n') P++;
                    bytes.Add(10);
                }
                else
                {
                    bytes.Add(c);
                }
            }
            return new PdfString(bytes.ToArray(), false);
        }

        /// <summary>
        /// Bytes that are not hex digits, such as whitespace, are skipped. An odd final digit is
        /// padded with zero, so &lt;ABC&gt; gives AB C0.
        /// </summary>
        private PdfString ParseHexString()
        {
            P++; // '<'
            List<byte> bytes = new List<byte>();
            int hi = -1;
            while (P < D.Length)
            {
                byte c = D[P++];
                if (c == (byte)'>') break;
                int v = Lexing.HexVal(c);
                if (v < 0) continue;
                if (hi < 0) hi = v;
                else
                {
                    bytes.Add((byte)((hi << 4) | v));
                    hi = -1;
                }
            }
            if (hi >= 0) bytes.Add((byte)(hi << 4));
            return new PdfString(bytes.ToArray(), true);
        }

        /// <summary>
        /// Values are parsed recursively until ']'. Reaching the end of the data first throws.
        /// </summary>
        private PdfArray ParseArray()
        {
            P++; // '['
            PdfArray arr = new PdfArray();
            while (true)
            {
                SkipWs();
                if (P >= D.Length) throw new PdfException("array niet afgesloten");
                if (D[P] == (byte)']') { P++; break; }
                arr.Add(ParseValue());
            }
            return arr;
        }

        /// <summary>
        /// Each key must be a name, and its string Value is used as the key. Reaching the end of
        /// the data before '&gt;&gt;' throws.
        /// </summary>
        private PdfDict ParseDict()
        {
            P += 2; // '<<'
            PdfDict d = new PdfDict();
            while (true)
            {
                SkipWs();
                if (P >= D.Length) throw new PdfException("dictionary niet afgesloten");
                if (D[P] == (byte)'>' && P + 1 < D.Length && D[P + 1] == (byte)'>') { P += 2; break; }
                if (D[P] != (byte)'/') throw new PdfException("naam verwacht als dictionary-sleutel");
                PdfName key = ParseName();
                PdfObject val = ParseValue();
                d.Set(key.Value, val);
            }
            return d;
        }

        /// <summary>
        /// Skips whitespace and '%' comments; a comment runs up to the next CR or LF.
        /// </summary>
        private void SkipWs()
        {
            while (P < D.Length)
            {
                byte c = D[P];
                if (Lexing.IsWs(c)) P++;
                else if (c == (byte)'%')
                {
                    while (P < D.Length && D[P] != 10 && D[P] != 13) P++;
                }
                else break;
            }
        }

        /// <summary>
        /// Skips whitespace itself and accepts one sign. It throws when no digit follows, which is
        /// how the structural readers detect malformed 'num gen' pairs.
        /// </summary>
        private long ReadInteger()
        {
            SkipWs();
            bool neg = false;
            if (P < D.Length && (D[P] == (byte)'-' || D[P] == (byte)'+'))
            {
                neg = (D[P] == (byte)'-');
                P++;
            }
            long v = 0;
            int start = P;
            while (P < D.Length && Lexing.IsDigit(D[P]))
            {
                v = v * 10 + (D[P] - (byte)'0');
                P++;
            }
            if (P == start) throw new PdfException("getal verwacht op positie " + P);
            return neg ? -v : v;
        }

        /// <summary>
        /// Unlike ReadInteger it does not skip whitespace and assumes P is inside D. Any '.' marks
        /// the value as real and fraction digits are added by powers of 0.1. Example: '3.' gives 3
        /// with isReal true, and '.5' gives 0.5.
        /// </summary>
        private double ReadNumber(out bool isReal)
        {
            bool neg = false;
            if (D[P] == (byte)'-' || D[P] == (byte)'+')
            {
                neg = (D[P] == (byte)'-');
                P++;
            }
            double ip = 0;
            isReal = false;
            while (P < D.Length && Lexing.IsDigit(D[P]))
            {
                ip = ip * 10 + (D[P] - (byte)'0');
                P++;
            }
            if (P < D.Length && D[P] == (byte)'.')
            {
                isReal = true;
                P++;
                double frac = 0.1;
                while (P < D.Length && Lexing.IsDigit(D[P]))
                {
                    ip += (D[P] - (byte)'0') * frac;
                    frac *= 0.1;
                    P++;
                }
            }
            return neg ? -ip : ip;
        }

        /// <summary>
        /// The meaning of A and B depends on Type, as described for _xref.
        /// </summary>
        private struct XEntry
        {
            public int Type;
            public long A;
            public int B;
        }
    }

    internal static class PdfText
    {
        /// <summary>
        /// Single-byte encodings obtained by code page number and exposed under the names used for
        /// PDF text.
        /// </summary>
        public static readonly Encoding WinAnsi = Encoding.GetEncoding(1252);
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    }
}
