/*
 * Signs PDFs with a certificate and private key held on a PKCS#11 card, and afterwards adds
 * long-term validation data to a signed PDF. KaartOndertekening opens a card session for one
 * chosen certificate in its constructor and unlocks it with a PIN through an IPinVrager.
 * Onderteken then passes that session to Pkcs11Cms.Maker and PadesSigner.Sign, so Ontgrendel must
 * have succeeded first. LtvExtender works only on the signed bytes: it reads the CMS from the last
 * signature's /Contents and collects the signer and timestamp certificates. It downloads their
 * CRLs and appends everything as a DSS dictionary in an incremental update, keeping any earlier
 * DSS and the file's encryption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TalbeNia.Cos;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;

namespace TalbeNia.Signing
{
    // ================================================================== //
    //  KaartOndertekening: de koppeling tussen de kaart (PKCS#11) en PadesSigner.
    //  Hiermee wordt PDF ondertekend met de echte burger-sleutel op de kaart.
    // ================================================================== //
    public sealed class KaartOndertekening : IDisposable
    {
        /// <summary>
        /// Not readonly: Hersessie replaces it after a wrong PIN and Dispose sets it to null, which
        /// makes Ontgrendeld false.
        /// </summary>
        private Pkcs11Sessie _sessie;
        private readonly Pkcs11Certificaat _cert;
        private readonly string _modulePad;
        public Pkcs11Certificaat Certificaat { get { return _cert; } }
        public bool Ontgrendeld { get { return _sessie != null && _sessie.Ingelogd; } }

        // Opvragen zonder PIN: welke kaart/reader, welk certificaat.
        public static List<Pkcs11Certificaat> Beschikbaar(string modulePad = null)
        {
            return Pkcs11Sessie.Certificaten(modulePad);
        }

        public static bool ModuleGevonden(string modulePad = null)
        {
            // Any exception from the module lookup is reported as "not found", so callers get a
            // boolean instead of an error.
            try { return Pkcs11Sessie.ZoekModule(modulePad) != null; }
            catch (Exception) { return false; }
        }

        // Zoek een certificaat op vingerafdruk (bv. wat de handtekenaar kiest).
        public static Pkcs11Certificaat Zoek(string vingerafdruk, string modulePad = null)
        {
            if (string.IsNullOrEmpty(vingerafdruk)) return null;
            // Spaces are removed and letters upper-cased only on the input, so "ab cd 12" matches
            // a thumbprint "ABCD12". Each call enumerates the card again and returns the first
            // match, or null when none match.
            string v = vingerafdruk.Replace(" ", "").ToUpperInvariant();
            foreach (Pkcs11Certificaat c in Beschikbaar(modulePad))
                if (c.Certificaat != null && c.Certificaat.Thumbprint != null
                    && c.Certificaat.Thumbprint.ToUpperInvariant() == v)
                    return c;
            return null;
        }

        // Is dit bestand wachtwoordbeveiligd? Doorzoek het ruwe bestand op het
        // teken "/Encrypt" (in trailer of een encrypt-object) zonder het te ontleden
        // — ontleden zou immers falen op een versleuteld bestand. Streamend gescand,
        // werkt ook bij grote bestanden.
        public static bool BestandIsVersleuteld(string pad)
        {
            try
            {
                // The match is byte-wise on the ASCII marker, so it also hits "/Encrypt" anywhere
                // in the raw bytes, not only in the trailer.
                byte[] teken = System.Text.Encoding.ASCII.GetBytes("/Encrypt");
                const int blok = 64 * 1024;
                using (FileStream fs = File.OpenRead(pad))
                {
                    byte[] buf = new byte[blok];
                    int pos = 0;
                    while (true)
                    {
                        // New data is read after the pos bytes carried over from the previous
                        // block.
                        int n = fs.Read(buf, pos, buf.Length - pos);
                        // End of file without a match gives false; read or open errors also give
                        // false through the catch.
                        if (n <= 0) return false;
                        int total = pos + n;
                        // Tries every start position at which the whole 8-byte marker fits inside
                        // the filled part of the buffer.
                        for (int i = 0; i + teken.Length <= total; i++)
                        {
                            int j = 0;
                            while (j < teken.Length && buf[i + j] == teken[j]) j++;
                            if (j == teken.Length) return true;
                        }
                        // Keeps the last 7 bytes (marker length minus one) so a marker split
                        // across two reads is still found, e.g. "/Encr" ending one block and "ypt"
                        // starting the next. A first read shorter than that carries all its bytes.
                        pos = teken.Length - 1;
                        if (pos > total) pos = total;
                        Buffer.BlockCopy(buf, total - pos, buf, 0, pos);
                    }
                }
            }
            catch (Exception) { return false; }
        }

        public KaartOndertekening(Pkcs11Certificaat cert, string modulePad = null)
        {
            // A null certificate is rejected with error code 0 before any session is opened.
            if (cert == null) throw new Pkcs11Exception("Geen certificaat gekozen", 0);
            _cert = cert;
            _modulePad = modulePad;
            // The session is opened here so Ontgrendel can read the token state; this object owns
            // it until Dispose.
            _sessie = Pkcs11Sessie.Open(cert, modulePad);
        }

        // PIN vragen via IPinVrager (bv. de ingebouwde WinForms-vrager).
        public bool Ontgrendel(IPinVrager vrager, PinTeksten teksten = null)
        {
            // Already logged in returns true without prompting.
            if (Ontgrendeld) return true;
            if (vrager == null) throw new ArgumentNullException("vrager");
            teksten = teksten ?? new PinTeksten();
            // At most three PIN prompts per call; three wrong PINs end in false.
            for (int poging = 0; poging < 3; poging++)
            {
                var tok = _sessie.Token;
                // A token already reporting a blocked PIN is not prompted: the blocked message is
                // shown and false returned.
                if (tok != null && tok.PinGeblokkeerd)
                { vrager.Melding(teksten.Geblokkeerd, teksten.Titel); return false; }

                byte[] pin = vrager.Vraag(tok, _cert);
                // A null PIN means the user cancelled.
                if (pin == null) return false;   // geannuleerd
                try { _sessie.Login(pin); return true; }
                catch (Pkcs11Exception pe)
                {
                    if (pe.Geblokkeerd)
                    { vrager.Melding(teksten.Geblokkeerd, teksten.Titel); return false; }
                    // After a wrong PIN the session is closed and reopened before the next prompt;
                    // the loop then reads the token from the new session. Other Pkcs11Exceptions
                    // propagate.
                    if (pe.VerkeerdePin) { Hersessie(); continue; }
                    throw;
                }
            }
            return false;
        }

        // In-process: standaard-WinForms-dialoog, zonder aparte instantie.
        public bool Ontgrendel(System.Windows.Forms.IWin32Window eigenaar, PinTeksten teksten)
        {
            // The same PinTeksten instance goes to the dialog and to Ontgrendel, so both use the
            // same texts.
            teksten = teksten ?? new PinTeksten();
            return Ontgrendel(new VensterPinVrager(eigenaar, teksten), teksten);
        }

        private void Hersessie()
        {
            // Errors while closing the old session are ignored so that a new one can still be
            // opened.
            try { _sessie.Dispose(); } catch (Exception) { }
            _sessie = Pkcs11Sessie.Open(_cert, _modulePad);
        }

        public byte[] Onderteken(byte[] pdf, SignOptions opts = null)
        {
            if (!Ontgrendeld) throw new Pkcs11Exception("Kaart is niet ontgrendeld", 0);
            // A caller-supplied SignOptions is changed in place: an empty Name is filled with the
            // certificate's name.
            opts = opts ?? new SignOptions();
            if (string.IsNullOrEmpty(opts.Name)) opts.Name = _cert.Naam;
            // Maker binds the logged-in session and certificate into the signer that PadesSigner
            // uses to produce the CMS.
            return PadesSigner.Sign(pdf, Pkcs11Cms.Maker(_sessie, _cert, opts), opts);
        }

        public void OndertekenBestand(string bron, string doel = null, SignOptions opts = null)
        {
            byte[] signed = Onderteken(File.ReadAllBytes(bron), opts);
            // Without a target path the source file is overwritten.
            File.WriteAllBytes(string.IsNullOrEmpty(doel) ? bron : doel, signed);
        }

        public void Dispose()
        {
            // A second call does nothing, because the field is set to null.
            if (_sessie != null) { _sessie.Dispose(); _sessie = null; }
        }
    }

    // ================================================================== //
    //  LtvExtender: maakt een handtekening (PAdES B-B/B-T) alsnog
    //  langetermijn-geldig (PAdES B-LT) — zonder het ondertekende object aan
    //  te raken. Leest /Contents, verzamelt de CRL's (uit de
    //  CRL-Distribution-Point-extensies), en voegt ze + een verwijzing naar de
    //  handtekening in als COS-objecten in een nieuwe incrementele update.
    // ================================================================== //
    public static class LtvExtender
    {
        /// <summary>
        /// An empty password is used for unencrypted documents.
        /// </summary>
        public static byte[] AddValidationInfo(byte[] signedPdf)
        { return AddValidationInfo(signedPdf, ""); }

        public static byte[] AddValidationInfo(byte[] signedPdf, string wachtwoord)
        {
            byte[] rawSig;
            // The returned CMS and rawSig are the same trimmed array; rawSig is later hashed into
            // the VRI key.
            byte[] der = ExtractSignatureContents(signedPdf, out rawSig);

            CmsSignedData sd = new CmsSignedData(der);
            List<X509Certificate> certs = new List<X509Certificate>();
            // EnumerateMatches(null) yields every certificate carried in the CMS.
            AddCerts(certs, sd.GetCertificates().EnumerateMatches(null));
            // Timestamp-token certificates are added too, so their CRLs are fetched and they are
            // embedded.
            foreach (SignerInformation si in sd.GetSignerInfos().GetSigners())
                CollectTimestampCerts(si, certs);

            List<byte[]> crls = new List<byte[]>();
            HashSet<string> done = new HashSet<string>();
            foreach (X509Certificate c in certs)
            {
                // Self-signed certificates (issuer equals subject) get no CRL lookup, but are
                // still embedded in the DSS.
                if (c.IssuerDN.Equivalent(c.SubjectDN)) continue;
                foreach (string url in CrlUrls(c))
                {
                    // Each URL is fetched once even when several certificates share it; failed
                    // downloads are skipped, so the DSS may hold fewer CRLs than URLs.
                    if (!done.Add(url)) continue;
                    try { crls.Add(HttpGet(url)); }
                    catch (Exception) { continue; }
                }
            }
            List<byte[]> certDers = new List<byte[]>();
            foreach (X509Certificate c in certs) certDers.Add(c.GetEncoded());

            string vriKey = Sha1Hex(rawSig);

            return AppendDss(signedPdf, certDers, crls, vriKey, wachtwoord);
        }

        private static void AddCerts(List<X509Certificate> dst, IEnumerable<X509Certificate> src)
        {
            // Linear duplicate check with Equals keeps the order of first appearance.
            foreach (X509Certificate c in src)
            {
                bool dup = false;
                foreach (X509Certificate e in dst)
                    if (e.Equals(c)) { dup = true; break; }
                if (!dup) dst.Add(c);
            }
        }
        private static void CollectTimestampCerts(SignerInformation si, List<X509Certificate> dst)
        {
            // The signature timestamp lives in the unsigned attributes under
            // id-aa-signatureTimeStampToken.
            Org.BouncyCastle.Asn1.Cms.AttributeTable at = si.UnsignedAttributes;
            if (at == null) return;
            Org.BouncyCastle.Asn1.Cms.Attribute a =
                at[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            if (a == null) return;
            foreach (Asn1Encodable av in a.AttrValues)
            {
                // Values that do not parse as a TimeStampToken are skipped.
                try
                {
                    Org.BouncyCastle.Tsp.TimeStampToken tk =
                        new Org.BouncyCastle.Tsp.TimeStampToken(
                            new CmsSignedData(av.GetEncoded()));
                    AddCerts(dst, tk.GetCertificates().EnumerateMatches(null));
                }
                catch (Exception) { continue; }
            }
        }
        private static IEnumerable<string> CrlUrls(X509Certificate c)
        {
            List<string> urls = new List<string>();
            try
            {
                Asn1OctetString ext = ((X509ExtensionBase)c).GetExtensionValue(
                    new DerObjectIdentifier("2.5.29.31"));
                if (ext == null) return urls;
                // The extension value is an OCTET STRING wrapping the DER of the distribution
                // points, hence the two unwrapping steps.
                CrlDistPoint crl = CrlDistPoint.GetInstance(
                    Asn1Object.FromByteArray(Asn1OctetString.GetInstance(ext).GetOctets()));
                foreach (DistributionPoint dp in crl.GetDistributionPoints())
                {
                    DistributionPointName dpn = dp.DistributionPointName;
                    // Only fullName points are used; points without a name or with a relative name
                    // are skipped.
                    if (dpn == null || dpn.Type != DistributionPointName.FullName) continue;
                    GeneralName[] gns = GeneralNames.GetInstance(dpn.Name).GetNames();
                    foreach (GeneralName gn in gns)
                    {
                        if (gn.TagNo != GeneralName.UniformResourceIdentifier) continue;
                        string u = DerIA5String.GetInstance(gn.Name).GetString();
                        if (u.StartsWith("http")) urls.Add(u);
                    }
                }
            }
            catch (Exception) { }
            return urls;
        }

        private static byte[] AppendDss(byte[] original, List<byte[]> certDers,
                                        List<byte[]> crlDers, string vriKey, string wachtwoord)
        {
            PdfDocument doc = PdfDocument.Load(original, wachtwoord ?? "");
            // For an encrypted source, new streams are encrypted with its keys and its /Encrypt
            // object is given to the new trailer; missing either one is an error.
            PdfCrypto crypto = doc.WasEncrypted ? doc.SourceCrypto : null;
            PdfObject encryptObj = doc.WasEncrypted ? doc.BronEncrypt : null;
            if (doc.WasEncrypted && (crypto == null || encryptObj == null))
                throw new PdfException("Versleuteld document zonder bruikbare sleutel voor LTV");
            long startxref = IncrementalWriter.FindStartxref(original);
            int rootNum = ((PdfRef)doc.Trailer.Get("Root")).Num;
            PdfDict catalog = doc.Catalog;

            // New object numbers start above the highest existing one: objects up to 40 give 41 as
            // the first new number.
            int next = 1;
            foreach (int n in doc.Objects.Keys) if (n >= next) next = n + 1;

            SortedDictionary<int, byte[]> toWrite = new SortedDictionary<int, byte[]>();
            Dictionary<int, int> gens = new Dictionary<int, int>();
            List<KeyValuePair<int, byte[]>> streamWrites = new List<KeyValuePair<int, byte[]>>();

            PdfArray certArr = new PdfArray();
            foreach (byte[] der in certDers)
            {
                int num = next++;
                // Each stream is encrypted with its own object number, so the number is taken
                // before encoding.
                streamWrites.Add(new KeyValuePair<int, byte[]>(num, StreamObject(der, crypto, num)));
                certArr.Add(new PdfRef(num, 0));
            }
            PdfArray crlArr = new PdfArray();
            foreach (byte[] der in crlDers)
            {
                int num = next++;
                streamWrites.Add(new KeyValuePair<int, byte[]>(num, StreamObject(der, crypto, num)));
                crlArr.Add(new PdfRef(num, 0));
            }

            PdfDict vriEntry = new PdfDict();
            // Empty arrays are left out of the VRI entry.
            if (certArr.Count > 0) vriEntry.Set("Cert", certArr);
            if (crlArr.Count > 0) vriEntry.Set("CRL", crlArr);
            int vriNum = next++;
            toWrite[vriNum] = PdfWriter.EncodeValue(vriEntry); gens[vriNum] = 0;

            // een eerdere DSS (van een eerdere handtekening of verlenging) blijft: zijn certificaten, CRL's en VRI-regels komen mee
            PdfDict oudeDss = doc.ResolveDict(catalog.Get("DSS"));
            // An existing VRI dictionary is reused and this signature's key added, replacing an
            // entry with the same key; it is written under a new object number.
            PdfDict vriDict = (oudeDss != null ? doc.ResolveDict(oudeDss.Get("VRI")) : null) ?? new PdfDict();
            vriDict.Set(vriKey, new PdfRef(vriNum, 0));
            int vriWrapNum = next++;
            toWrite[vriWrapNum] = PdfWriter.EncodeValue(vriDict); gens[vriWrapNum] = 0;

            // The old DSS is reused, and its certificate and CRL entries are placed before the new
            // ones without removing duplicates.
            PdfDict dss = oudeDss ?? new PdfDict();
            PdfArray oudeCerts = doc.Resolve(dss.Get("Certs")) as PdfArray, oudeCrls = doc.Resolve(dss.Get("CRLs")) as PdfArray;
            if (oudeCerts != null) certArr.Items.InsertRange(0, oudeCerts.Items);
            if (oudeCrls != null) crlArr.Items.InsertRange(0, oudeCrls.Items);
            if (certArr.Count > 0) dss.Set("Certs", certArr);
            if (crlArr.Count > 0) dss.Set("CRLs", crlArr);
            dss.Set("VRI", new PdfRef(vriWrapNum, 0));
            int dssNum = next++;
            toWrite[dssNum] = PdfWriter.EncodeValue(dss); gens[dssNum] = 0;

            catalog.Set("DSS", new PdfRef(dssNum, 0));
            // The catalog is rewritten under its original object number and generation, so the
            // update's xref entry replaces the old one.
            toWrite[rootNum] = PdfWriter.EncodeValue(catalog);
            int oudeGen; gens[rootNum] = doc.Gens.TryGetValue(rootNum, out oudeGen) ? oudeGen : 0;

            var ms = new MemoryStream();
            ms.Write(original, 0, original.Length);
            // A newline is added if needed so the first appended object starts on its own line.
            if (original.Length == 0 || original[original.Length - 1] != '\n') ms.WriteByte((byte)'\n');
            SortedDictionary<int, long> offsets = new SortedDictionary<int, long>();
            foreach (KeyValuePair<int, byte[]> kv in streamWrites)
            {
                offsets[kv.Key] = ms.Position; gens[kv.Key] = 0;
                IncrementalWriter.WriteObject(ms, kv.Key, 0, kv.Value);
            }
            // toWrite is sorted, so dictionaries, including the catalog, are written in ascending
            // number after all streams.
            foreach (KeyValuePair<int, byte[]> kv in toWrite)
            {
                offsets[kv.Key] = ms.Position;
                IncrementalWriter.WriteObject(ms, kv.Key,
                    gens.ContainsKey(kv.Key) ? gens[kv.Key] : 0, kv.Value);
            }
            long xrefOffset = ms.Position;
            // The xref section receives each object's offset and generation, the earlier
            // startxref, the next free number, and the original /ID and /Encrypt entries.
            IncrementalWriter.WriteXref(ms, offsets, gens, rootNum, startxref, next,
                                        xrefOffset, doc.Trailer.Get("ID"), encryptObj);
            return ms.ToArray();
        }

        private static byte[] StreamObject(byte[] der, PdfCrypto crypto, int num)
        {
            // Wraps the DER bytes in a stream with an empty dictionary; with encryption, the raw
            // data are encrypted for this object number and generation 0.
            PdfStream s = PdfStream.FromPlain(new PdfDict(), der, true);
            if (crypto != null) s = new PdfStream(s.Dict, crypto.Encrypt(s.Raw, num, 0));
            return PdfWriter.EncodeValue(s);
        }

        // ----- ruwe handtekening uit de PDF -----
        private static byte[] ExtractSignatureContents(byte[] pdf, out byte[] contentsRaw)
        {
            // Latin-1 maps each byte to one char, so string positions equal byte offsets.
            string s = PdfText.Latin1.GetString(pdf);
            // The last /ByteRange is taken, so with several signatures the latest one is extended.
            // The first '<' after the following /Contents starts its hex string.
            int br = s.LastIndexOf("/ByteRange");
            if (br < 0) throw new PdfException("Geen handtekening (/ByteRange) gevonden");
            int cIdx = s.IndexOf('<', s.IndexOf("/Contents", br));
            int cEnd = s.IndexOf('>', cIdx);
            string hex = s.Substring(cIdx + 1, cEnd - cIdx - 1);
            // Decodes hex pairs; the placeholder's trailing padding is then cut off by trimming to
            // the length of the outer DER object.
            byte[] der = new byte[hex.Length / 2];
            for (int i = 0; i < der.Length; i++) der[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

            int actual = DerObjectLength(der);
            byte[] trimmed = new byte[actual];
            Array.Copy(der, trimmed, actual);
            contentsRaw = trimmed;
            return trimmed;
        }

        /// <summary>
        /// Length from the DER header: a short form adds 2, e.g. 30 05 gives 7. A long form such as
        /// 30 82 01 F4 gives 2 octets, length 0x01F4 = 500, total 504. Input under 2 bytes returns
        /// its own length.
        /// </summary>
        private static int DerObjectLength(byte[] d)
        {
            if (d.Length < 2) return d.Length;
            int lenByte = d[1];
            if (lenByte < 128) return 2 + lenByte;
            int octets = lenByte & 0x7F;
            int len = 0;
            for (int i = 0; i < octets; i++) len = (len << 8) | d[2 + i];
            return 2 + octets + len;
        }

        // De DSS/VRI-sleutel: SHA-1 (hex, hoofdletters) van de handtekeningwaarde.
        private static string Sha1Hex(byte[] data)
        {
            // The result is 40 uppercase hex characters, used as the VRI dictionary key.
            using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
            {
                byte[] h = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        // ----- HTTP -----
        private static byte[] HttpGet(string url)
        {
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            // 30-second timeout; the whole response is buffered in memory, and HttpWebRequest
            // throws on failing status codes, which the caller skips.
            req.Method = "GET"; req.Timeout = 30000;
            using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms); return ms.ToArray();
            }
        }
    }
}
