/*
 * Signs a PDF by appending an incremental update that holds a new signature field and a signature
 * dictionary whose /Contents is a zero-filled hex placeholder. SignCore loads the document and
 * reserves object numbers. It then queues the catalog, the AcroForm, the page or its /Annots array
 * and every object added in this session, and writes them with a new xref section linked to the
 * previous one. Once the bytes are fixed, it patches /ByteRange in place with fixed-width numbers
 * and passes every byte outside the hex placeholder to a CMS producer. The returned DER is written
 * as hex into the reserved space, so no offset moves. The CMS comes either from BuildCms with a
 * certificate or from any caller-supplied function.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia.Signing
{
    /// <summary>
    /// PAdES-B en PAdES-B-T ondertekening van een PDF.
    /// Opzet: een incrementele update met het nieuwe handtekeningveld, de
    /// bijgewerkte catalogus, AcroForm en pagina, met een /Contents-plaatsvervanger;
    /// daarna daadwerkelijk /ByteRange bepalen, het CMS berekenen en de
    /// plaatsvervanger invullen - zonder het bestand te verschuiven.
    /// </summary>
    public static class PadesSigner
    {
        /// <summary>
        /// Null options become defaults, and BuildCms builds the CMS locally from cert.
        /// </summary>
        public static byte[] Sign(byte[] pdf, X509Certificate2 cert, SignOptions opts = null)
        {
            opts = opts ?? new SignOptions();
            return SignCore(pdf, opts, data => BuildCms(data, cert, opts));
        }

        /// <summary>
        /// Ondertekening via een externe handtekenfunctie (smartcard/PKCS#11). De
        /// gevraagde byteReeks (het ondertekende deel van het bestand) wordt naar
        /// produceCms gestuurd; het resultaat is het DER-CMS dat in /Contents
        /// komt. Aan die functie hangt het hele kaartverhaal - de klasse zelf
        /// kent geen smartcards.
        /// </summary>
        public static byte[] Sign(byte[] pdf, Func<byte[], byte[]> produceCms,
                                  SignOptions opts = null)
        {
            opts = opts ?? new SignOptions();
            return SignCore(pdf, opts, produceCms);
        }

        private static byte[] SignCore(byte[] original, SignOptions opts,
                                       Func<byte[], byte[]> produceCms)
        {
            // A null Wachtwoord is passed as an empty string.
            PdfDocument doc = PdfDocument.Load(original, opts.Wachtwoord ?? "");

            // Bestaat de sleutel die het bronbestand gebruikte?
            PdfCrypto crypto = doc.WasEncrypted ? doc.SourceCrypto : null;
            PdfObject encrypt = doc.WasEncrypted ? doc.BronEncrypt : null;
            // An encrypted source needs both its crypto and its /Encrypt object. The crypto
            // encrypts each rewritten object and the strings in the signature dictionary, and
            // /Encrypt is repeated in the new trailer.
            if (doc.WasEncrypted && (crypto == null || encrypt == null))
                throw new PdfException("Beveiligd document, maar de versleuteling is niet te herleiden");

            // PageIndex is zero-based and must name an existing page.
            if (opts.PageIndex < 0 || opts.PageIndex >= doc.PageCount)
                throw new PdfException("Ongeldige paginakeuze voor het handtekeningveld");

            // Offset of the last xref; it is written as /Prev in the new section so readers still
            // find the original objects.
            long prevXref = IncrementalWriter.FindStartxref(original);
            int rootNum = ((PdfRef)doc.Trailer.Get("Root")).Num;
            PdfDict catalog = doc.Catalog;
            PdfPage page = doc.Pages[opts.PageIndex];
            int pageObjNum = page.ObjNum;

            // Every object number at or above newNum is created in this session; the collecting
            // loop before writing uses this to pick up the image and the appearance stream.
            int newNum = MaxObjNum(doc) + 1;
            var modified = new SortedDictionary<int, byte[]>();
            var gens = new Dictionary<int, int>();

            // Nummers vooraf reserveren: handtekeningobject en veld.
            int sigNum = doc.AddObject(PdfNull.Instance);  // /V: het CMS-object
            // Both numbers are registered as PdfNull to fix them early. sigNum is later written as
            // the placeholder and widgetNum as the encoded widget.
            int widgetNum = doc.AddObject(PdfNull.Instance);      // het veld zelf
            PdfDict acroForm = doc.ResolveDict(catalog.Get("AcroForm"));
            int acroNum;
            // An indirect /AcroForm keeps its number. A direct one, or a missing one (which gets
            // an empty /Fields), becomes a new object, and the catalog is pointed at it.
            if (acroForm != null && catalog.Get("AcroForm") is PdfRef ar)
                acroNum = ar.Num;
            else
            {
                if (acroForm == null)
                {
                    acroForm = new PdfDict();
                    acroForm.Set("Fields", new PdfArray());
                }
                acroNum = doc.AddObject(acroForm);
                catalog.Set("AcroForm", new PdfRef(acroNum, 0));
            }
            // /Fields may be direct or a reference; a missing or non-array value is replaced by a
            // new direct array inside the AcroForm.
            PdfArray fields = doc.Resolve(acroForm.Get("Fields")) as PdfArray;
            if (fields == null) { fields = new PdfArray(); acroForm.Set("Fields", fields); }

            // The count is taken before the widget is added, so two existing signature fields give
            // the name "Signature3".
            string fieldName = "Signature" + (CountSigFields(doc, fields) + 1);
            fields.Add(new PdfRef(widgetNum, 0));
            // When /Fields is its own object it must be rewritten separately; a direct array is
            // written out with the AcroForm below.
            if (acroForm.Get("Fields") is PdfRef fr)
            {
                gens[fr.Num] = Gen(doc, fr.Num);
                modified[fr.Num] = PdfWriter.EncodeValue(fields, crypto, fr.Num, gens[fr.Num]);
            }
            acroForm.Set("SigFlags", new PdfNumber(3)); // SignaturesExist | AppendOnly

            // Het veld: onzichtbaar (Rect 0 0 0 0) tenzij er een afbeelding is.
            PdfDict widget = new PdfDict();
            widget.Set("FT", new PdfName("Sig"));
            widget.Set("Type", new PdfName("Annot"));
            widget.Set("Subtype", new PdfName("Widget"));
            widget.Set("T", new PdfString(fieldName));
            widget.Set("V", new PdfRef(sigNum, 0));
            widget.Set("F", new PdfNumber(132)); // Print | Locked
            widget.Set("P", new PdfRef(pageObjNum, 0));

            // A visible field needs an image and exactly four numbers, read as x, y, width and
            // height. For example, [50, 60, 150, 50] gives Rect [50 60 200 110].
            if (opts.VisibleImage != null && opts.VisibleRect != null && opts.VisibleRect.Length == 4)
            {
                double x = opts.VisibleRect[0], y = opts.VisibleRect[1];
                double rw = opts.VisibleRect[2], rh = opts.VisibleRect[3];
                widget.Set("Rect", new PdfArray(new double[] { x, y, x + rw, y + rh }));

                int imgW, imgH;
                // The image and its appearance stream become new objects, so the collecting loop
                // below writes them.
                int imageNum = PDFLibrary.EmbedImage(doc, opts.VisibleImage, out imgW, out imgH);
                int appNum = BuildAppearance(doc, imageNum, rw, rh);
                var ap = new PdfDict();
                ap.Set("N", new PdfRef(appNum, 0));
                widget.Set("AP", ap);
            }
            else
            {
                widget.Set("Rect", new PdfArray(new double[] { 0, 0, 0, 0 }));
            }

            // Widget in /Annots van de pagina.
            AddWidgetToAnnots(doc, page, widgetNum, modified, gens, crypto);

            // Wat wordt opnieuw geschreven.
            gens[rootNum] = Gen(doc, rootNum);
            // The catalog is always rewritten, because /AcroForm may now point to a new object.
            modified[rootNum] = PdfWriter.EncodeValue(catalog, crypto, rootNum, gens[rootNum]);
            gens[acroNum] = Gen(doc, acroNum);
            modified[acroNum] = PdfWriter.EncodeValue(acroForm, crypto, acroNum, gens[acroNum]);
            gens[widgetNum] = 0;
            modified[widgetNum] = PdfWriter.EncodeValue(widget, crypto, widgetNum, 0);
            // The page dictionary is rewritten because AddWidgetToAnnots may have put a direct
            // /Annots array on it; it is skipped when it is the catalog or is already queued.
            if (pageObjNum != rootNum && !modified.ContainsKey(pageObjNum))
            {
                gens[pageObjNum] = Gen(doc, pageObjNum);
                modified[pageObjNum] = PdfWriter.EncodeValue(page.Dict, crypto, pageObjNum, gens[pageObjNum]);
            }

            // Objecten die in deze sessie zijn toegevoegd (bijv. de afbeelding
            // en de weergave van het veld) worden meegeschreven.
            foreach (KeyValuePair<int, PdfObject> kv in doc.Objects)
                if (kv.Key >= newNum && kv.Key != sigNum && !modified.ContainsKey(kv.Key)
                    && !(kv.Value is PdfNull))
                {
                    // sigNum is left out because the placeholder writes it, and PdfNull entries
                    // are reserved numbers that were never filled.
                    modified[kv.Key] = PdfWriter.EncodeValue(kv.Value, crypto, kv.Key, 0);
                    gens[kv.Key] = 0;
                }

            // Samenstellen van de uitvoer, met de plaatsvervanger.
            var output = new MemoryStream();
            output.Write(original, 0, original.Length);
            // A line feed is added when the file does not end with one, so the first new object
            // starts on its own line.
            if (original.Length == 0 || original[original.Length - 1] != 0x0A)
                output.WriteByte(0x0A);

            var offsets = new SortedDictionary<int, long>();
            // The signature object is written first, directly after the original bytes, and its
            // offset is recorded for the xref like the others.
            offsets[sigNum] = output.Position;
            gens[sigNum] = 0;
            byte[] placeholder = BuildSigObjectPlaceholder(sigNum, opts, crypto);
            output.Write(placeholder, 0, placeholder.Length);

            // modified is a SortedDictionary, so the objects are written in ascending number
            // order.
            foreach (KeyValuePair<int, byte[]> kv in modified)
            {
                offsets[kv.Key] = output.Position;
                IncrementalWriter.WriteObject(output, kv.Key, gens.ContainsKey(kv.Key) ? gens[kv.Key] : 0, kv.Value);
            }

            long xrefOffset = output.Position;
            // /Size is one above the highest number now in use; /ID from the original trailer and
            // the /Encrypt object are carried over.
            IncrementalWriter.WriteXref(output, offsets, gens, rootNum, prevXref,
                MaxObjNum(doc) + 1, xrefOffset, doc.Trailer.Get("ID"), encrypt);

            byte[] result = output.ToArray();

            // Plaatsvervangers invullen.
            int contentsObjStart = (int)offsets[sigNum];
            // The search starts at the signature object's offset, so the first "/Contents <" found
            // is the placeholder; IndexOfContents returns the position of '<'.
            int contentsLt = IndexOfContents(result, contentsObjStart);
            // The placeholder holds only '0' digits, so the first '>' after '<' is its closing
            // delimiter.
            int contentsGt = Array.IndexOf(result, (byte)'>', contentsLt);

            // Example: EstimatedSize 8192 gives 16384 zeros. With '<' at 5000 the '>' is at 21385,
            // so lenContents is 16384, the first range covers bytes 0 to 4999 and the second range
            // starts at 21386.
            int lenContents = contentsGt - (contentsLt + 1);      // binnen de < >
            int switchAt = contentsLt + 1;                        // na de '<'
            int afterGt = contentsGt + 1;                         // na de '>'

            // ByteRange: [0           contentsLt                afterGt   rest]
            long l1 = contentsLt;
            long o2 = afterGt, l2 = result.Length - afterGt;
            // Each new number is ten digits wide, like the zeros it replaces, so no byte moves and
            // the xref offsets stay valid.
            PatchByteRange(result, contentsObjStart, contentsLt, (int)l1, (int)o2, (int)l2);

            // De ondertekende delen: alles behalve de hexreeks met haar < >.
            byte[] signedData = new byte[l1 + l2];
            // The two ranges are joined in file order; this is exactly the input the CMS must
            // cover.
            Array.Copy(result, 0, signedData, 0, l1);
            Array.Copy(result, afterGt, signedData, (int)l1, (int)l2);

            // The producer sees the file with the final ByteRange already in place, so the
            // ByteRange values are covered by the signature.
            byte[] cms = produceCms(signedData);
            // Each CMS byte takes two hex digits; a shorter CMS leaves the trailing zeros as
            // padding.
            int capacity = lenContents / 2;
            if (cms.Length > capacity)
                throw new PdfException("CMS-blok (" + cms.Length + " bytes) past niet in de gereserveerde ruimte ("
                                       + capacity + "); verhoog EstimatedSize");

            // The CMS overwrites the zeros, so the file length does not change.
            WriteHexInto(result, switchAt, cms);
            return result;
        }

        // ------------------------------------------------------------------
        // CMS
        // ------------------------------------------------------------------

        private static byte[] BuildCms(byte[] data, X509Certificate2 cert, SignOptions opts)
        {
            // Detached CMS over id-data content (the true argument): data is hashed but not
            // embedded, because /ByteRange identifies it. The false in ComputeSignature suppresses
            // any user prompt.
            var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.7.1"), data), true);
            var signer = new CmsSigner(cert)
            {
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"), // SHA-256
                IncludeOption = X509IncludeOption.WholeChain
            };
            // The Pades flag adds signingCertificateV2 here, and in the placeholder it selects the
            // ETSI.CAdES.detached subfilter.
            if (opts.Pades)
                signer.SignedAttributes.Add(BuildEssV2(cert));
            cms.ComputeSignature(signer, false);
            byte[] encoded = cms.Encode();

            // The timestamp step works on the finished encoding, and its result replaces encoded.
            if (opts.Timestamp)
                encoded = TimestampClient.MetTijdstempelOfZonder(encoded, opts.TsaUrl);
            return encoded;
        }

        /// <summary>
        /// id-aa-signingCertificateV2 (RFC 5035), bij PAdES verplicht; bindt
        /// het certificaat aan de handtekening.
        /// </summary>
        private static CryptographicAttributeObject BuildEssV2(X509Certificate2 cert)
        {
            byte[] hash;
            // The hash covers the full DER encoding of the certificate.
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(cert.RawData);

            // SigningCertificateV2 is a SEQUENCE holding certs, a SEQUENCE of ESSCertIDv2. Leaving
            // out hashAlgorithm selects its SHA-256 default, which matches the hash above.
            byte[] essCert = Der.Sequence(
                Der.Sequence(                      // certs
                    Der.Sequence(Der.OctetString(hash))));  // ESSCertIDv2: hash, impliciet SHA-256
            var data = new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.47"), essCert);
            return new CryptographicAttributeObject(new Oid("1.2.840.113549.1.9.16.2.47"),
                new AsnEncodedDataCollection(data));
        }

        // ------------------------------------------------------------------
        // Plaatsvervangers
        // ------------------------------------------------------------------

        private static byte[] BuildSigObjectPlaceholder(int num, SignOptions opts, PdfCrypto crypto)
        {
            // Without SigningTime the local clock is used, and /M then carries the local UTC
            // offset.
            DateTime signingTime = opts.SigningTime ?? DateTime.Now;
            string subFilter = opts.Pades ? "ETSI.CAdES.detached" : "adbe.pkcs7.detached";

            var sb = new StringBuilder();
            sb.Append(num).Append(" 0 obj\n<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /")
              .Append(subFilter).Append('\n');
            // Strings go through Tekst so that, when the source is encrypted, they are encrypted
            // with this object's number.
            sb.Append("/M ").Append(Tekst(PdfDatum(signingTime), crypto, num)).Append('\n');
            if (!string.IsNullOrEmpty(opts.Name))
                sb.Append("/Name ").Append(Tekst(opts.Name, crypto, num)).Append('\n');
            if (!string.IsNullOrEmpty(opts.Reason))
                sb.Append("/Reason ").Append(Tekst(opts.Reason, crypto, num)).Append('\n');
            if (!string.IsNullOrEmpty(opts.Location))
                sb.Append("/Location ").Append(Tekst(opts.Location, crypto, num)).Append('\n');
            if (!string.IsNullOrEmpty(opts.ContactInfo))
                sb.Append("/ContactInfo ").Append(Tekst(opts.ContactInfo, crypto, num)).Append('\n');
            // Ten zeros per number reserve the width that PatchByteRange fills later.
            sb.Append("/ByteRange [0000000000 0000000000 0000000000 0000000000]\n");
            sb.Append("/Contents <");

            byte[] head = Latin1(sb.ToString());
            // Two hex digits per reserved byte; the /Contents hex is written as plain digits and
            // never passes through crypto.
            var zeros = new byte[opts.EstimatedSize * 2];
            for (int i = 0; i < zeros.Length; i++) zeros[i] = (byte)'0';
            byte[] tail = Latin1(">\n>>\nendobj\n");

            var buf = new byte[head.Length + zeros.Length + tail.Length];
            Array.Copy(head, 0, buf, 0, head.Length);
            Array.Copy(zeros, 0, buf, head.Length, zeros.Length);
            Array.Copy(tail, 0, buf, head.Length + zeros.Length, tail.Length);
            return buf;
        }

        // ------------------------------------------------------------------
        // Pagina/annots
        // ------------------------------------------------------------------

        /// <summary>
        /// Plaatst het widget in /Annots. Is dat een indirecte array, dan wordt
        /// die herschreven; anders komt er een directe array op de pagina.
        /// Geeft het nummer van de herschreven array terug, of 0.
        /// </summary>
        private static int AddWidgetToAnnots(PdfDocument doc, PdfPage page, int widgetNum,
                                             SortedDictionary<int, byte[]> modified,
                                             Dictionary<int, int> gens, PdfCrypto crypto)
        {
            PdfObject annotsRef = page.Dict.Get("Annots");
            PdfObject resolved = doc.Resolve(annotsRef);

            if (annotsRef is PdfRef && resolved is PdfArray)
            {
                // De bestaande array eerst opnemen in de incrementele update,
                // mét het nieuwe widget — anders gaan de oorspronkelijke
                // annots verloren.
                var arr = (PdfArray)resolved;
                arr.Add(new PdfRef(widgetNum, 0));
                int arrNum = ((PdfRef)annotsRef).Num;
                gens[arrNum] = Gen(doc, arrNum);
                modified[arrNum] = PdfWriter.EncodeValue(arr, crypto, arrNum, gens[arrNum]);
                return arrNum;
            }

            // A direct array gets the widget in place. A missing or non-array value is replaced by
            // a new array, and SignCore rewrites the page dictionary that carries it.
            var newAnnots = resolved as PdfArray ?? new PdfArray();
            // Directe of ontbrekende /Annots: de array komt direct op de pagina.
            newAnnots.Add(new PdfRef(widgetNum, 0));
            page.Dict.Set("Annots", newAnnots);
            return 0;
        }

        /// <summary>
        /// Counts only fields whose /FT is Sig; entries that do not resolve to a dictionary are
        /// ignored.
        /// </summary>
        private static int CountSigFields(PdfDocument doc, PdfArray fields)
        {
            int n = 0;
            foreach (PdfObject f in fields.Items)
            {
                PdfDict d = doc.ResolveDict(f);
                if (d != null && d.NameValue("FT") == "Sig") n++;
            }
            return n;
        }

        // ------------------------------------------------------------------
        // Invullen van de plaatsvervangers
        // ------------------------------------------------------------------

        private static int IndexOfContents(byte[] buf, int vanaf)
        {
            byte[] tok = Latin1("/Contents <");
            // Plain byte-by-byte search from vanaf; throws when the token is absent.
            for (int i = Math.Max(0, vanaf); i + tok.Length <= buf.Length; i++)
            {
                bool gelijk = true;
                for (int j = 0; j < tok.Length; j++)
                    if (buf[i + j] != tok[j]) { gelijk = false; break; }
                if (gelijk) return i + tok.Length - 1; // op de '<'
            }
            throw new PdfException("/Contents-plaatsvervanger niet gevonden");
        }

        private static void PatchByteRange(byte[] buf, int vanaf, int contentsLt,
                                           int b1, int start2, int len2)
        {
            byte[] tok = Latin1("/ByteRange [");
            int brNum = -1;
            // The search stops before contentsLt, so only the ByteRange of the signature object
            // can match.
            for (int i = Math.Max(0, vanaf); i + tok.Length <= contentsLt; i++)
            {
                bool gelijk = true;
                for (int j = 0; j < tok.Length; j++)
                    if (buf[i + j] != tok[j]) { gelijk = false; break; }
                if (gelijk) { brNum = i + tok.Length; break; }
            }
            if (brNum < 0) throw new PdfException("/ByteRange-plaatsvervanger niet gevonden");

            // For example, l1 5000, start 21386 and length 3000 give "0000000000 0000005000
            // 0000021386 0000003000".
            string vakken = Field(0) + " " + Field(b1) + " " + Field(start2) + " " + Field(len2);
            byte[] v = Latin1(vakken);
            Array.Copy(v, 0, buf, brNum, v.Length);
        }

        private static string Field(long v)
        {
            return v.ToString("D10", CultureInfo.InvariantCulture);
        }

        private static void WriteHexInto(byte[] buf, int at, byte[] data)
        {
            // Upper-case hex with the high nibble first; 0x3A becomes "3A".
            const string hex = "0123456789ABCDEF";
            for (int i = 0; i < data.Length; i++)
            {
                buf[at + i * 2] = (byte)hex[data[i] >> 4];
                buf[at + i * 2 + 1] = (byte)hex[data[i] & 0x0F];
            }
        }

        // ------------------------------------------------------------------
        // Hulp
        // ------------------------------------------------------------------

        private static int Gen(PdfDocument doc, int num)
        {
            int g;
            // An object without a recorded generation counts as generation 0.
            return doc.Gens.TryGetValue(num, out g) ? g : 0;
        }

        private static int MaxObjNum(PdfDocument doc)
        {
            int m = 0;
            // Scans every key in doc.Objects, including objects added in this session.
            foreach (int k in doc.Objects.Keys) if (k > m) m = k;
            return m;
        }

        private static int BuildAppearance(PdfDocument doc, int imageObjNum, double w, double h)
        {
            var xobjects = new PdfDict();
            xobjects.Set("FBsig", new PdfRef(imageObjNum, 0));
            var resources = new PdfDict();
            resources.Set("XObject", xobjects);

            var d = new PdfDict();
            d.Set("Type", new PdfName("XObject"));
            d.Set("Subtype", new PdfName("Form"));
            d.Set("FormType", new PdfNumber(1));
            d.Set("BBox", new PdfArray(new double[] { 0, 0, w, h }));
            d.Set("Resources", resources);

            // An image XObject is drawn in a unit square, so the cm matrix scales it to w by h;
            // for example, 150 by 50 gives "150 0 0 50 0 0 cm".
            string content = N(w) + " 0 0 " + N(h) + " 0 0 cm\n/FBsig Do\n";
            var stream = PdfStream.FromPlain(d, Latin1(content), /*compress*/ true);
            return doc.AddObject(stream);
        }

        private static string N(double v)
        {
            // Uses invariant culture and up to four decimals: 12.5 stays "12.5" and 3.0 becomes
            // "3".
            return Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static string PdfDatum(DateTime t)
        {
            // The result is D: plus fourteen digits, then the offset as a sign and hours and
            // minutes, each followed by an apostrophe; one hour ahead gives +01'00'. A negative
            // offset writes '-' followed by absolute values.
            TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(t);
            char sign = off < TimeSpan.Zero ? '-' : '+';
            return "D:" + t.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                   + sign + Math.Abs(off.Hours).ToString("D2") + "'"
                   + Math.Abs(off.Minutes).ToString("D2") + "'";
        }

        private static string Tekst(string s, PdfCrypto crypto, int objNum)
        {
            // The encoded bytes are turned back into text so they can be appended to the
            // placeholder's StringBuilder; generation 0 matches the new signature object.
            byte[] enc = PdfWriter.EncodeValue(new PdfString(s), crypto, objNum, 0);
            return PdfText.Latin1.GetString(enc);
        }

        private static byte[] Latin1(string s)
        {
            return PdfText.Latin1.GetBytes(s);
        }
    }
}
