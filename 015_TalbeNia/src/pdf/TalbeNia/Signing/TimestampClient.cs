/*
 * For each signer in a CMS blob, hashes its signature value with SHA-256, posts an RFC 3161
 * request to the given URL, checks the reply against the request and adds the returned token as an
 * unsigned attribute. It then re-encodes the signed data as DER. The public method wraps this so
 * that any exception yields the input bytes instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

namespace TalbeNia.Signing
{
    /// <summary>
    /// RFC 3161-tijdstempel op een CMS-handtekening (PAdES B-T): de hash van de handtekeningwaarde
    /// gaat naar de tijdstempeldienst, het antwoord komt als niet-ondertekend kenmerk
    /// (id-aa-signatureTimeStampToken) bij de ondertekenaar.
    /// </summary>
    public static class TimestampClient
    {
        /// <summary>Het CMS met tijdstempel; is de dienst niet bereikbaar of weigert hij, dan het CMS zonder.</summary>
        public static byte[] MetTijdstempelOfZonder(byte[] cms, string url)
        {
            // A null or empty URL skips the network and the CMS parsing.
            if (string.IsNullOrEmpty(url)) return cms;
            // The catch covers HTTP errors, the 15 s timeout, unparsable replies and a failed
            // Validate.
            try { return MetTijdstempel(cms, url); }
            catch (Exception) { return cms; }
        }

        private static byte[] MetTijdstempel(byte[] cms, string url)
        {
            CmsSignedData sd = new CmsSignedData(cms);
            var ondertekenaars = new List<SignerInformation>();
            foreach (SignerInformation si in sd.GetSignerInfos().GetSigners())
            {
                var gen = new TimeStampRequestGenerator();
                gen.SetCertReq(true);
                // The imprint covers only this signer's signature bytes, and the nonce is the
                // current UTC tick count. SetCertReq asks the service to include its certificate
                // in the token.
                TimeStampRequest vraag = gen.Generate(TspAlgorithms.Sha256,
                    DigestUtilities.CalculateDigest("SHA-256", si.GetSignature()),
                    BigInteger.ValueOf(DateTime.UtcNow.Ticks));
                var antwoord = new TimeStampResponse(Vraag(url, vraag.GetEncoded()));
                // Validate throws when the reply does not match this request, so the outer catch
                // returns the unchanged CMS.
                antwoord.Validate(vraag);
                // This returns the original bytes, so signers already handled in earlier
                // iterations get no timestamp either.
                if (antwoord.TimeStampToken == null) return cms;
                Asn1Object token = Asn1Object.FromByteArray(antwoord.TimeStampToken.GetEncoded());
                var oid = PkcsObjectIdentifiers.IdAASignatureTimeStampToken;
                // Add extends an existing attribute table. Otherwise a new table is built holding
                // only this attribute, with the token wrapped in a DER set.
                Org.BouncyCastle.Asn1.Cms.AttributeTable tabel = si.UnsignedAttributes != null
                    ? si.UnsignedAttributes.Add(oid, token)
                    : new Org.BouncyCastle.Asn1.Cms.AttributeTable(
                        new Asn1EncodableVector(new Org.BouncyCastle.Asn1.Cms.Attribute(oid, new DerSet(token))));
                ondertekenaars.Add(SignerInformation.ReplaceUnsignedAttributes(si, tabel));
            }
            return CmsSignedData.ReplaceSigners(sd, new SignerInformationStore(ondertekenaars)).GetEncoded(Asn1Encodable.Der);
        }

        private static byte[] Vraag(string url, byte[] inhoud)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/timestamp-query";
            req.Timeout = 15000;
            req.ContentLength = inhoud.Length;
            using (Stream s = req.GetRequestStream()) s.Write(inhoud, 0, inhoud.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
