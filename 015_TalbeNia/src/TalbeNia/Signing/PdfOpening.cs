/*
 * Scans a PDF's raw bytes and parsed objects for signatures and fills an OndertekeningInfo with
 * what it finds. Onderzoek reads the file and flags a PDF 2.0 header and any Brotli filter name by
 * plain byte search, then calls OnderzoekHandtekeningen. That method counts every dictionary with
 * a ByteRange array and string Contents, leaving out DocTimeStamp ones, and takes the one whose
 * ByteRange ends furthest into the file. It rebuilds the signed bytes, cuts the DER out of the gap
 * and verifies the CMS with BouncyCastle, overwriting signer and time fields from the certificate
 * and signed attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TalbeNia.Cos;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities.Collections;

namespace TalbeNia.Signing
{
    // ================================================================== //
    //  OndertekeningInfo: wat er aan (digitale) handtekeningen in een PDF zit.
    // ================================================================== //
    public sealed class OndertekeningInfo
    {
        public int Aantal;                 // aantal handtekeningen
        public string Ondertekenaar = "";  // naam (Name-veld of certificaat)
        public string Reden = "";          // Reason-veld
        public DateTime? Getekend;         // M-veld of getekend-op-tijd
        public string Onderwerp = "";      // subject-DN van het certificaat
        public string Uitgever = "";       // issuer CN
        public string Serienummer = "";    // hex
        public string Algoritme = "";      // bv. SHA-256
        public DateTime? GeldigVan, GeldigTot;
        public bool Tijdstempel;           // PAdES B-T aanwezig
        /// <summary>
        /// Stays null when nothing was verified or CMS handling threw; false when the ByteRange is
        /// malformed or the signed range does not reach the end of the file.
        /// </summary>
        public bool? Intact;               // resultaat van de CMS-verificatie
        public bool Pdf20, Brotli;
    }

    // ================================================================== //
    //  OndertekeningScan: leest de handtekeningen uit een PDF-bestand.
    // ================================================================== //
    public static class OndertekeningScan
    {
        public static OndertekeningInfo Onderzoek(string pad)
        { return Onderzoek(pad, ""); }

        /// <summary>
        /// Never throws: an unreadable file yields an empty info, and a parse or verification
        /// exception keeps whatever fields were already filled. A null password is passed on as an
        /// empty string.
        /// </summary>
        public static OndertekeningInfo Onderzoek(string pad, string wachtwoord)
        {
            OndertekeningInfo info = new OndertekeningInfo();
            byte[] data;
            try { data = File.ReadAllBytes(pad); } catch (Exception) { return info; }
            info.Pdf20 = KopIsPdf20(data);
            info.Brotli = Bevat(data, "/BrotliDecode");
            try { OnderzoekHandtekeningen(data, info, wachtwoord ?? ""); }
            catch (Exception) { }
            return info;
        }

        // PDF 2.0-versie: "%PDF-2.0" in de kop (binnen de eerste 1 KB)
        private static bool KopIsPdf20(byte[] d)
        {
            // Caps the scan at the first 1024 start positions and keeps i+5 inside the array; for
            // a file shorter than seven bytes the limit is negative and the loop never runs.
            int limiet = Math.Min(d.Length - 7, 1024);
            for (int i = 0; i <= limiet; i++)
            {
                if (d[i] != '%' || d[i + 1] != 'P' || d[i + 2] != 'D' || d[i + 3] != 'F' || d[i + 4] != '-') continue;
                // Only the first "%PDF-" marker decides: the digit after the dash must be '2', so
                // a 1.x header returns false without searching further.
                return d[i + 5] == '2';
            }
            return false;
        }

        // ruwe ASCII-zoektocht in de bytes van het bestand
        internal static bool Bevat(byte[] d, string ascii)
        {
            // Compares the first byte, then extends the match; it matches anywhere in the raw
            // file, including inside strings or stream data.
            byte[] n = Encoding.ASCII.GetBytes(ascii);
            int last = d.Length - n.Length;
            for (int i = 0; i <= last; i++)
            {
                if (d[i] != n[0]) continue;
                int j = 1;
                while (j < n.Length && d[i + j] == n[j]) j++;
                if (j == n.Length) return true;
            }
            return false;
        }

        private static void OnderzoekHandtekeningen(byte[] data, OndertekeningInfo info, string wachtwoord)
        {
            PdfDocument doc = PdfDocument.Load(data, wachtwoord);
            PdfDict sigDict = null;
            double sigTijd = -1;
            foreach (KeyValuePair<int, PdfObject> kv in doc.Objects)
            {
                PdfDict d = kv.Value as PdfDict;
                // A signature dictionary may be the dictionary of a stream object, so a stream's
                // Dict is examined too.
                if (d == null) { PdfStream s = kv.Value as PdfStream; if (s != null) d = s.Dict; }
                if (d == null) continue;
                PdfArray br = doc.Resolve(d.Get("ByteRange")) as PdfArray;
                if (br == null || !(doc.Resolve(d.Get("Contents")) is PdfString)) continue;
                // een DocTimeStamp telt niet als handtekening
                PdfName t = doc.Resolve(d.Get("Type")) as PdfName;
                if (t == null || t.Value != "DocTimeStamp")
                {
                    info.Aantal++;
                    // The end of the signed range, o2+l2, ranks signatures: ByteRange [0 100 200
                    // 50] ends at 250. A ByteRange without four entries ranks as 0, which still
                    // beats the starting -1, so it is chosen if nothing later ranks higher.
                    double einde = br.Count == 4 ? br.NumAt(2) + br.NumAt(3) : 0;
                    if (einde > sigTijd) { sigTijd = einde; sigDict = d; }
                }
            }
            // With no signature found, Aantal stays 0 and every other field keeps its default.
            if (sigDict == null) return;

            PdfString naam = doc.Resolve(sigDict.Get("Name")) as PdfString;
            if (naam != null) info.Ondertekenaar = naam.Text;
            PdfString reden = doc.Resolve(sigDict.Get("Reason")) as PdfString;
            if (reden != null) info.Reden = reden.Text;
            PdfString m = doc.Resolve(sigDict.Get("M")) as PdfString;
            // These values are provisional: a certificate CN and a signing-time attribute found
            // below replace Ondertekenaar and Getekend.
            if (m != null) info.Getekend = LeesPdfDatum(m.Text);

            // These casts match the type checks sigDict already passed in the loop.
            PdfArray br2 = (PdfArray)doc.Resolve(sigDict.Get("ByteRange"));
            PdfString str = (PdfString)doc.Resolve(sigDict.Get("Contents"));
            if (br2.Count != 4) return;
            long o1 = (long)br2.NumAt(0), l1 = (long)br2.NumAt(1);
            long o2 = (long)br2.NumAt(2), l2 = (long)br2.NumAt(3);
            // The first range must start at 0, the second must follow it without overlap and end
            // inside the file, and together they must be non-empty; otherwise the signature is
            // marked not intact.
            if (o1 != 0 || l1 < 0 || o2 < l1 || o2 + l2 > data.Length || l1 + l2 <= 0)
            { info.Intact = false; return; }
            // The signed bytes are the file minus the Contents gap: [0 100 200 50] copies bytes
            // 0–99 and then 200–249 into a 150-byte array.
            byte[] signed = new byte[l1 + l2];
            Array.Copy(data, o1, signed, 0, l1);
            Array.Copy(data, o2, signed, l1, l2);
            // Lees de Contents rechtstreeks uit het gat in de ByteRange; lukt dat
            // niet, gebruik dan de waarde uit het document.
            byte[] der = KnipDer(ContentsUitGat(data, o1 + l1, o2) ?? str.Bytes);
            // Without an outer DER SEQUENCE there is nothing to verify, so Intact stays null.
            if (der == null) return;
            // Any parse or verify exception resets Intact to null, while fields already copied
            // from the certificate remain.
            try
            {
                // The rebuilt bytes are passed as detached content for the CMS signature.
                CmsSignedData sd = new CmsSignedData(new CmsProcessableByteArray(signed), der);
                foreach (SignerInformation si in sd.GetSignerInfos().GetSigners())
                {
                    // handtekening verificeren met de INGESLOTEN certificaten
                    foreach (X509Certificate cert in sd.GetCertificates().EnumerateMatches(si.SignerID))
                    {
                        // A valid signature counts as intact only when the second range ends
                        // exactly at the end of the file, so any bytes appended after signing make
                        // it false.
                        info.Intact = si.Verify(cert) && o2 + l2 == data.Length;
                        IList<string> cn = cert.SubjectDN.GetValueList(X509Name.CN);
                        if (cn.Count > 0) info.Ondertekenaar = Convert.ToString(cn[0]);
                        info.Onderwerp = cert.SubjectDN.ToString();
                        IList<string> iss = cert.IssuerDN.GetValueList(X509Name.CN);
                        info.Uitgever = iss.Count > 0 ? Convert.ToString(iss[0]) : cert.IssuerDN.ToString();
                        info.GeldigVan = cert.NotBefore.ToLocalTime();
                        info.GeldigTot = cert.NotAfter.ToLocalTime();
                        // Serial number as uppercase hex, without leading zeros.
                        info.Serienummer = cert.SerialNumber.ToString(16).ToUpperInvariant();
                        info.Algoritme = DigestNaam(si.DigestAlgOid);
                        Org.BouncyCastle.Asn1.Cms.Attribute sa = si.SignedAttributes != null
                            ? si.SignedAttributes[Org.BouncyCastle.Asn1.Cms.CmsAttributes.SigningTime] : null;
                        if (sa != null)
                        {
                            Org.BouncyCastle.Asn1.Cms.Time t = Org.BouncyCastle.Asn1.Cms.Time.GetInstance(sa.AttrValues[0]);
                            info.Getekend = t.ToDateTime().ToLocalTime();
                        }
                        // Only the first certificate matching the signer is used, and the break
                        // below stops after the first signer, so further signers are ignored.
                        break;
                    }
                    // The mere presence of this unsigned attribute on the signer sets Tijdstempel;
                    // its content is not checked.
                    if (si.UnsignedAttributes != null && si.UnsignedAttributes[new Org.BouncyCastle.Asn1.DerObjectIdentifier("1.2.840.113549.1.9.16.2.14")] != null)
                        info.Tijdstempel = true;
                    break;
                }
            }
            catch (Exception) { info.Intact = null; }
        }

        // Lees de hex-waarde tussen 'van' en 'tot' (exclusief < > en witregels) en
        // zet om naar DER. Als de lengtevelden niet overeenkomen, kapt KnipDer bij.
        private static byte[] ContentsUitGat(byte[] data, long van, long tot)
        {
            try
            {
                // The gap must be non-empty and lie inside the file.
                if (van < 0 || tot <= van || tot > data.Length) return null;
                // haal < > en whitespace eraf
                long a = van, b = tot;
                while (a < b && (data[a] == ' ' || data[a] == '\r' || data[a] == '\n' || data[a] == '\t')) a++;
                while (b > a && (data[b - 1] == ' ' || data[b - 1] == '\r' || data[b - 1] == '\n' || data[b - 1] == '\t')) b--;
                // After trimming outer whitespace, the gap must be a single hex string enclosed in
                // < and >.
                if (b - a < 2 || data[a] != '<' || data[b - 1] != '>') return null;
                // Sized as if every character between the brackets were a hex digit, rounded up:
                // "<3082>" gives (6-2)/2+1 = 3 bytes and yields 2, so the result is trimmed to o.
                byte[] outb = new byte[(b - a - 2) / 2 + 1];
                int o = 0, hoog = -1;
                for (long i = a + 1; i < b - 1; i++)
                {
                    int ch = (int)data[i];
                    int v;
                    if (ch >= '0' && ch <= '9') v = ch - '0';
                    else if (ch >= 'a' && ch <= 'f') v = ch - 'a' + 10;
                    else if (ch >= 'A' && ch <= 'F') v = ch - 'A' + 10;
                    else if (ch == ' ' || ch == '\r' || ch == '\n' || ch == '\t') continue;
                    else return null;
                    // Digits pair into bytes, high nibble first; any other non-whitespace
                    // character rejects the whole gap.
                    if (hoog < 0) hoog = v; else { outb[o++] = (byte)((hoog << 4) | v); hoog = -1; }
                }
                // An odd trailing digit gets a zero low nibble, so "<ABC>" yields AB C0.
                if (hoog >= 0) outb[o++] = (byte)(hoog << 4);
                if (o == outb.Length) return outb;
                byte[] trimmed = new byte[o]; Array.Copy(outb, trimmed, o);
                return trimmed;
            }
            catch (Exception) { return null; }
        }

        private static byte[] KnipDer(byte[] raw)
        {
            // Keeps only the outer DER SEQUENCE and drops whatever bytes follow it, such as
            // padding after the CMS.
            if (raw == null || raw.Length < 4 || raw[0] != 0x30) return null;
            int lenByte = raw[1];
            long inh;
            // Short form: a length byte under 128 is the content length itself, so 30 7F gives
            // 2+127 = 129 bytes.
            if (lenByte < 128) inh = 2 + lenByte;
            else
            {
                int aantal = lenByte & 0x7F;
                // Long form: the low seven bits count 1 to 4 big-endian length bytes, so 30 82 01
                // F4 gives 2+2+500 = 504 bytes.
                if (aantal < 1 || aantal > 4 || 2 + aantal > raw.Length) return null;
                long len = 0;
                for (int i = 0; i < aantal; i++) len = (len << 8) | raw[2 + i];
                inh = 2 + aantal + len;
            }
            // A length beyond the available bytes means truncated data, so null is returned
            // instead of a partial copy.
            if (inh <= 0 || inh > raw.Length) return null;
            byte[] outb = new byte[inh];
            Array.Copy(raw, outb, inh);
            return outb;
        }

        private static string DigestNaam(string oid)
        {
            switch (oid)
            {
                case "2.16.840.1.101.3.4.2.1": return "SHA-256";
                case "2.16.840.1.101.3.4.2.2": return "SHA-384";
                case "2.16.840.1.101.3.4.2.3": return "SHA-512";
                case "1.3.14.3.2.26": return "SHA-1";
                // OIDs not listed above are returned unchanged.
                default: return oid ?? "";
            }
        }

        // "D:YYYYMMDDHHMM..." -> DateTime
        private static DateTime? LeesPdfDatum(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return null;
                // Only year through minute are read; seconds and any time-zone suffix are ignored,
                // and the result has Kind Unspecified.
                if (s.StartsWith("D:")) s = s.Substring(2);
                // Fewer than eight characters after the prefix gives null; non-digits or an
                // impossible date throw and also give null.
                if (s.Length < 8) return null;
                int j = int.Parse(s.Substring(0, 4));
                int mo = s.Length >= 6 ? int.Parse(s.Substring(4, 2)) : 1;
                int d = s.Length >= 8 ? int.Parse(s.Substring(6, 2)) : 1;
                int h = s.Length >= 10 ? int.Parse(s.Substring(8, 2)) : 0;
                int mi = s.Length >= 12 ? int.Parse(s.Substring(10, 2)) : 0;
                return new DateTime(j, mo, d, h, mi, 0);
            }
            catch (Exception) { return null; }
        }
    }
}
