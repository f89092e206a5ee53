/*
 * Builds a detached CMS SignedData over the bytes it is handed, with BouncyCastle assembling the
 * structure and a PKCS#11 session producing the RSA signature. Maker captures session, certificate
 * and options and returns a function; each call sets up the signed attributes, and BouncyCastle
 * writes them into a Rekenaar stream whose bytes KaartHandtekening hands to
 * Pkcs11Sessie.Onderteken. When the options ask for it, the encoded result goes through
 * TimestampClient before it is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TalbeNia.Signing
{
    /// <summary>
    /// Maakt het CMS-blok (detached, SHA-256/RSA) voor PadesSigner.Sign met de sleutel op de kaart:
    /// BouncyCastle stelt de SignerInfo samen, de kaart zet de handtekening over de ondertekende kenmerken.
    /// </summary>
    public static class Pkcs11Cms
    {
        public static Func<byte[], byte[]> Maker(Pkcs11Sessie sessie, Pkcs11Certificaat cert, SignOptions opts)
        {
            // Without options the defaults of SignOptions apply.
            opts = opts ?? new SignOptions();
            return data =>
            {
                // The card certificate is parsed into BouncyCastle's form on every call.
                X509Certificate bc = new X509CertificateParser().ReadCertificate(cert.Certificaat.RawData);
                var basis = new Dictionary<DerObjectIdentifier, object>();
                if (opts.Pades)
                {
                    // id-aa-signingCertificateV2 (RFC 5035), bij PAdES verplicht.
                    byte[] hash = DigestUtilities.CalculateDigest("SHA-256", cert.Certificaat.RawData);
                    // The hash covers the certificate's DER bytes; an EssCertIDv2 built from only
                    // a hash takes SHA-256 as its algorithm, which matches the digest computed
                    // here.
                    var ess = new SigningCertificateV2(new[] { new EssCertIDv2(hash) });
                    basis[PkcsObjectIdentifiers.IdAASigningCertificateV2] =
                        new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(ess));
                }
                var gen = new CmsSignedDataGenerator();
                // The default table generator adds the standard attributes such as content type
                // and message digest to the ones in basis.
                gen.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder()
                    .WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator(
                        new Org.BouncyCastle.Asn1.Cms.AttributeTable(basis)))
                    .Build(new KaartHandtekening(sessie), bc));
                // Only the signer's own certificate goes into the CMS, not its chain.
                gen.AddCertificates(CollectionUtilities.CreateStore(new List<X509Certificate> { bc }));
                // false means the data is not encapsulated, so the signature stays detached from
                // the signed bytes.
                byte[] encoded = gen.Generate(new CmsProcessableByteArray(data), false).GetEncoded(Asn1Encodable.Der);
                if (opts.Timestamp)
                    encoded = TimestampClient.MetTijdstempelOfZonder(encoded, opts.TsaUrl);
                return encoded;
            };
        }

        /// <summary>BouncyCastle's handtekeningfabriek, met de kaart als rekenaar.</summary>
        private sealed class KaartHandtekening : ISignatureFactory
        {
            private readonly Pkcs11Sessie _sessie;
            public KaartHandtekening(Pkcs11Sessie sessie) { _sessie = sessie; }

            public object AlgorithmDetails
            {
                // Declares sha256WithRSAEncryption with NULL parameters, which has to agree with
                // the CKM_SHA256_RSA_PKCS mechanism that Onderteken asks the card for.
                get { return new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance); }
            }

            public IStreamCalculator<IBlockResult> CreateCalculator() { return new Rekenaar(_sessie); }

            private sealed class Rekenaar : IStreamCalculator<IBlockResult>
            {
                private readonly Pkcs11Sessie _sessie;
                private readonly MemoryStream _data = new MemoryStream();
                public Rekenaar(Pkcs11Sessie sessie) { _sessie = sessie; }
                /// <summary>
                /// BouncyCastle writes the DER-encoded signed attributes into this stream.
                /// </summary>
                public Stream Stream { get { return _data; } }
                /// <summary>
                /// All collected bytes, not a digest, go to the card, because the mechanism used by
                /// Onderteken hashes them itself before signing.
                /// </summary>
                public IBlockResult GetResult() { return new SimpleBlockResult(_sessie.Onderteken(_data.ToArray())); }
            }
        }
    }
}
