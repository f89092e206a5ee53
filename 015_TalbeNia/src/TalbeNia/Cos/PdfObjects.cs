/*
 * Models the value types of the PDF object layer: null, booleans, numbers, names, strings,
 * indirect references, arrays, ordered dictionaries and streams, all deriving from PdfObject so
 * parser, writer and tools can pass them around as one type. PdfNull and PdfBool have private
 * constructors and hand out shared instances. PdfRef only carries a number and generation, and
 * Refs.Deref looks it up in a table keyed by object number, the same shape as ParsedFile.Objects
 * and the table PdfWriter.Write takes. PdfStream keeps its bytes as stored and decodes them on
 * request through Filters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace TalbeNia.Cos
{
    /// <summary>Basis van alle PDF-objecten (COS-laag).</summary>
    public abstract class PdfObject
    {
    }

    /// <summary>
    /// Base error of this layer; PdfPasswordException derives from it, so a handler for
    /// PdfException also catches a wrong password.
    /// </summary>
    public class PdfException : Exception
    {
        public PdfException(string message) : base(message) { }
    }

    /// <summary>Het bestand is versleuteld en het wachtwoord klopt niet.</summary>
    public sealed class PdfPasswordException : PdfException
    {
        public PdfPasswordException(string message) : base(message) { }
    }

    public sealed class PdfNull : PdfObject
    {
        /// <summary>
        /// The one null value; Refs.Deref also returns it for a reference it cannot follow.
        /// </summary>
        public static readonly PdfNull Instance = new PdfNull();
        private PdfNull() { }
    }

    public sealed class PdfBool : PdfObject
    {
        public static readonly PdfBool True = new PdfBool(true);
        public static readonly PdfBool False = new PdfBool(false);
        public readonly bool Value;
        private PdfBool(bool v) { Value = v; }
        /// <summary>
        /// Maps a bool onto one of the two shared instances, so no third PdfBool ever exists.
        /// </summary>
        public static PdfBool Get(bool v) { return v ? True : False; }
    }

    public sealed class PdfNumber : PdfObject
    {
        public readonly double Value;
        /// <summary>
        /// IsReal only steers how PdfWriter prints the number; Value holds the number either way.
        /// </summary>
        public readonly bool IsReal;

        public PdfNumber(double value, bool isReal) { Value = value; IsReal = isReal; }
        public PdfNumber(int value) : this(value, false) { }
        /// <summary>
        /// A fractional value becomes a real, a whole one an integer: 2.5 gives IsReal true, 3.0
        /// gives false.
        /// </summary>
        public PdfNumber(double value) : this(value, value != Math.Floor(value)) { }

        /// <summary>
        /// Math.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public int Int { get { return (int)Math.Round(Value); } }
        public long Long { get { return (long)Math.Round(Value); } }
    }

    public sealed class PdfName : PdfObject
    {
        public readonly string Value;
        public PdfName(string value) { Value = value; }
    }

    public sealed class PdfString : PdfObject
    {
        /// <summary>
        /// The string's bytes as they appear in the object, before any text decoding; the writer
        /// encrypts and escapes these bytes, not Text.
        /// </summary>
        public byte[] Bytes;
        public readonly bool IsHex;

        public PdfString(byte[] bytes, bool hex) { Bytes = bytes; IsHex = hex; }

        /// <summary>Tekst: PDFDocEncoding waar dat kan, anders UTF-16BE met BOM.</summary>
        public PdfString(string text)
        {
            text = text ?? "";
            bool latin = true;
            // One character above 255 is enough to switch the whole string to UTF-16BE.
            foreach (char c in text) if (c > 255) { latin = false; break; }
            if (latin) Bytes = PdfText.Latin1.GetBytes(text);
            else
            {
                // Example: "€" (U+20AC) becomes 20 AC here and FE FF 20 AC after the marker is
                // prepended below.
                byte[] b = Encoding.BigEndianUnicode.GetBytes(text);
                Bytes = new byte[b.Length + 2];
                Bytes[0] = 0xFE; Bytes[1] = 0xFF;
                Array.Copy(b, 0, Bytes, 2, b.Length);
            }
        }

        public string Text
        {
            get
            {
                // A leading FE FF is taken as UTF-16BE and an EF BB BF as UTF-8; in both cases the
                // marker bytes are skipped before decoding.
                if (Bytes.Length >= 2 && Bytes[0] == 0xFE && Bytes[1] == 0xFF)
                    return Encoding.BigEndianUnicode.GetString(Bytes, 2, Bytes.Length - 2);
                if (Bytes.Length >= 3 && Bytes[0] == 0xEF && Bytes[1] == 0xBB && Bytes[2] == 0xBF)
                    return Encoding.UTF8.GetString(Bytes, 3, Bytes.Length - 3);
                // Without a recognised marker the bytes are decoded one by one through
                // PdfText.Latin1.
                return PdfText.Latin1.GetString(Bytes);
            }
        }
    }

    public sealed class PdfRef : PdfObject
    {
        public readonly int Num;
        public readonly int Gen;
        public PdfRef(int num, int gen) { Num = num; Gen = gen; }
        /// <summary>
        /// The generation defaults to 0.
        /// </summary>
        public PdfRef(int num) : this(num, 0) { }
    }

    public sealed class PdfArray : PdfObject
    {
        public readonly List<PdfObject> Items = new List<PdfObject>();

        public PdfArray() { }
        public PdfArray(params PdfObject[] items) { Items.AddRange(items); }
        /// <summary>
        /// Each double passes through PdfNumber(double), so new PdfArray(0, 0, 595, 842) holds four
        /// integers while 595.5 would be a real.
        /// </summary>
        public PdfArray(params double[] getallen) { foreach (double g in getallen) Items.Add(new PdfNumber(g)); }

        public int Count { get { return Items.Count; } }
        public PdfObject this[int i] { get { return Items[i]; } set { Items[i] = value; } }
        public void Add(PdfObject o) { Items.Add(o); }

        /// <summary>Getal op plek i; 0 als het er geen is.</summary>
        public double NumAt(int i)
        {
            // An index out of range, or an item that is not a number (a PdfRef included, since
            // nothing is resolved here), yields 0.
            PdfNumber n = i >= 0 && i < Items.Count ? Items[i] as PdfNumber : null;
            return n != null ? n.Value : 0;
        }
    }

    /// <summary>Dictionary die de volgorde van de sleutels bewaart.</summary>
    public sealed class PdfDict : PdfObject
    {
        /// <summary>
        /// _waarden answers lookups and _volgorde remembers insertion order; Set and Remove keep
        /// the two in step.
        /// </summary>
        private readonly Dictionary<string, PdfObject> _waarden = new Dictionary<string, PdfObject>();
        private readonly List<string> _volgorde = new List<string>();

        public Geordend Items { get { return new Geordend(this); } }

        public PdfObject Get(string key)
        {
            PdfObject o;
            return _waarden.TryGetValue(key, out o) ? o : null;
        }

        public void Set(string key, PdfObject value)
        {
            // Overwriting an existing key replaces its value but keeps its original position in
            // the order.
            if (!_waarden.ContainsKey(key)) _volgorde.Add(key);
            _waarden[key] = value;
        }

        public void Remove(string key)
        {
            // The order list is touched only when the key was present.
            if (_waarden.Remove(key)) _volgorde.Remove(key);
        }

        public bool Has(string key) { return _waarden.ContainsKey(key); }

        /// <summary>De naam onder de sleutel, of null.</summary>
        public string NameValue(string key)
        {
            PdfName n = Get(key) as PdfName;
            return n != null ? n.Value : null;
        }

        public int IntValue(string key, int standaard)
        {
            PdfNumber n = Get(key) as PdfNumber;
            // The number is rounded through PdfNumber.Int; a missing key or a value of another
            // type gives the default.
            return n != null ? n.Int : standaard;
        }

        /// <summary>
        /// Lightweight view over a PdfDict that lists its entries in insertion order.
        /// </summary>
        public struct Geordend : IEnumerable<KeyValuePair<string, PdfObject>>
        {
            private readonly PdfDict _d;
            internal Geordend(PdfDict d) { _d = d; }

            /// <summary>
            /// Returns a copy, so later changes to the dictionary do not show up in an already
            /// fetched key list.
            /// </summary>
            public IEnumerable<string> Keys { get { return _d._volgorde.ToArray(); } }

            public PdfObject this[string key] { get { return _d.Get(key); } }

            public IEnumerable<PdfObject> Values
            {
                get { foreach (KeyValuePair<string, PdfObject> kv in this) yield return kv.Value; }
            }

            public IEnumerator<KeyValuePair<string, PdfObject>> GetEnumerator()
            {
                // The key order is copied when enumeration starts, and each value is then looked
                // up by key in _waarden.
                foreach (string k in _d._volgorde.ToArray())
                    yield return new KeyValuePair<string, PdfObject>(k, _d._waarden[k]);
            }

            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }

    public sealed class PdfStream : PdfObject
    {
        public readonly PdfDict Dict;
        /// <summary>
        /// The stream data as stored, still filtered.
        /// </summary>
        public byte[] Raw;

        public PdfStream(PdfDict dict, byte[] raw)
        {
            Dict = dict;
            Raw = raw;
        }

        /// <summary>De bytes na alle (niet-beeld)filters.</summary>
        public byte[] GetDecoded(Func<PdfObject, PdfObject> resolve)
        {
            return Filters.Decode(Dict, Raw, resolve);
        }

        /// <summary>Stream uit ongefilterde bytes, desgewenst Flate-gecomprimeerd.</summary>
        public static PdfStream FromPlain(PdfDict dict, byte[] plain, bool flate)
        {
            // Changes the dictionary that was passed in: decode parameters of the old filter are
            // dropped, since they no longer describe the new bytes.
            dict.Remove("DecodeParms");
            dict.Remove("DP");
            if (flate) dict.Set("Filter", new PdfName("FlateDecode"));
            else dict.Remove("Filter");
            byte[] raw = flate ? Filters.FlateEncode(plain) : plain;
            // Length is the number of stored bytes, measured after compression when flate is true.
            dict.Set("Length", new PdfNumber(raw.Length));
            return new PdfStream(dict, raw);
        }
    }

    public static class Refs
    {
        /// <summary>Volgt verwijzingen tot een direct object; een dode verwijzing geeft PdfNull.</summary>
        public static PdfObject Deref(IDictionary<int, PdfObject> objects, PdfObject o)
        {
            // Follows at most 32 hops, so a reference chain is walked until it reaches a direct
            // value or that limit.
            for (int stap = 0; o is PdfRef && stap < 32; stap++)
            {
                PdfObject doel;
                // Only the object number is used for the lookup; a number absent from the table
                // becomes PdfNull.
                o = objects.TryGetValue(((PdfRef)o).Num, out doel) ? doel : PdfNull.Instance;
            }
            // A reference still left after 32 hops, for example a cycle 5 → 6 → 5, also yields
            // PdfNull.
            return o is PdfRef ? PdfNull.Instance : o;
        }
    }

    /// <summary>Wat de parser uit een bestand haalt.</summary>
    public sealed class ParsedFile
    {
        public readonly Dictionary<int, PdfObject> Objects = new Dictionary<int, PdfObject>();
        /// <summary>
        /// Generation number per object number, kept apart from Objects.
        /// </summary>
        public readonly Dictionary<int, int> Gens = new Dictionary<int, int>();
        public PdfDict Trailer = new PdfDict();
        public readonly List<string> Warnings = new List<string>();
        public bool WasEncrypted;
        public PdfCrypto Crypto;
    }
}
