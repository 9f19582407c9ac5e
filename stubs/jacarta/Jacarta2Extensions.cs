// Stand-in for the JaCarta driver vendor's additions to Pkcs11Interop (the reader serial, the
// extended token info, a PKCS#10 request and a CMS signature made on the token). These machines
// lack the vendor's library; the calls are computed here through the PKCS#11 token itself, with
// BouncyCastle for the encodings. The token's key signs: an EC key (the softhsm2 stand-in token
// has no GOST) with ECDSA over SHA-256.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace Net.Pkcs11Interop.HighLevelAPI
{
    public class TokenInfoExtended
    {
        public string Label { get; set; }
        public string SerialNumber { get; set; }
        public string Model { get; set; }
    }

    public static class Jacarta2Extensions
    {
        /// <summary>
        /// The serial of the token in the reader; null while the token is not initialized.
        /// </summary>
        public static string Jacarta2_GetReaderSerial(this ISlot slot, string slotDescription)
        {
            var info = slot.GetTokenInfo();
            return info.TokenFlags.TokenInitialized ? info.SerialNumber.Trim() : null;
        }

        public static TokenInfoExtended GetTokenInfoExtended(this ISlot slot)
        {
            var info = slot.GetTokenInfo();
            return new TokenInfoExtended { Label = info.Label.Trim(), SerialNumber = info.SerialNumber.Trim(), Model = info.Model.Trim() };
        }

        private static readonly Dictionary<string, int> keyUsages = new Dictionary<string, int>
        {
            { "digitalSignature", KeyUsage.DigitalSignature }, { "nonRepudiation", KeyUsage.NonRepudiation },
            { "keyEncipherment", KeyUsage.KeyEncipherment }, { "dataEncipherment", KeyUsage.DataEncipherment },
            { "keyAgreement", KeyUsage.KeyAgreement }, { "keyCertSign", KeyUsage.KeyCertSign }, { "cRLSign", KeyUsage.CrlSign },
            { "encipherOnly", KeyUsage.EncipherOnly }, { "decipherOnly", KeyUsage.DecipherOnly },
        };

        private static byte[] Attribute(ISession session, IObjectHandle handle, CKA type) =>
            session.GetAttributeValue(handle, new List<CKA> { type })[0].GetValueAsByteArray();

        /// <summary>
        /// Signs with the token's key: the calculator collects the data, the token signs its digest.
        /// </summary>
        private class TokenSigner : ISignatureFactory, IStreamCalculator<IBlockResult>
        {
            private readonly ISession session;
            private readonly IObjectHandle key;
            private readonly MemoryStream data = new MemoryStream();

            public TokenSigner(ISession session, IObjectHandle key)
            {
                if (session.GetAttributeValue(key, new List<CKA> { CKA.CKA_KEY_TYPE })[0].GetValueAsUlong() != (ulong)CKK.CKK_EC)
                    throw new NotSupportedException("The stand-in signs with EC keys only");
                this.session = session;
                this.key = key;
            }

            public object AlgorithmDetails => new AlgorithmIdentifier(X9ObjectIdentifiers.ECDsaWithSha256);

            public IStreamCalculator<IBlockResult> CreateCalculator() => this;

            public Stream Stream => data;

            public IBlockResult GetResult()
            {
                byte[] digest = DigestUtilities.CalculateDigest("SHA-256", data.ToArray());
                byte[] rs = session.Sign(session.Factories.MechanismFactory.Create(CKM.CKM_ECDSA), key, digest);
                int half = rs.Length / 2;
                var signature = new DerSequence(new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, rs, 0, half)),
                    new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, rs, half, half)));
                return new SimpleBlockResult(signature.GetDerEncoded());
            }
        }

        /// <summary>
        /// Extensions as the request names them: keyUsage and extendedKeyUsage by name, others by
        /// OID with "critical," before a "DER:" hex value.
        /// </summary>
        private static X509Extensions Extensions(Dictionary<string, string> exts)
        {
            var generator = new X509ExtensionsGenerator();
            foreach (var pair in exts)
            {
                var values = pair.Value.Split(',').Where(v => v.Length > 0).ToList();
                if (pair.Key == "keyUsage")
                    generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(values.Sum(v => keyUsages[v])));
                else if (pair.Key == "extendedKeyUsage" && values.Count > 0)
                    generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(values.Select(v => new DerObjectIdentifier(v))));
                else if (pair.Key != "extendedKeyUsage")
                {
                    string der = values.Last().Substring("DER:".Length).Replace(":", "");
                    generator.AddExtension(new DerObjectIdentifier(pair.Key), values[0] == "critical",
                        Enumerable.Range(0, der.Length / 2).Select(i => Convert.ToByte(der.Substring(i * 2, 2), 16)).ToArray());
                }
            }
            return generator.Generate();
        }

        public static byte[] CreateCSR_Jacarta2(this ISession session, Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts, IObjectHandle privateKey, IObjectHandle publicKey)
        {
            var curve = Asn1Object.FromByteArray(Attribute(session, publicKey, CKA.CKA_EC_PARAMS));
            var point = (Asn1OctetString)Asn1Object.FromByteArray(Attribute(session, publicKey, CKA.CKA_EC_POINT));
            var publicKeyInfo = new SubjectPublicKeyInfo(new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, curve), point.GetOctets());
            var attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(Extensions(exts))));
            var info = new CertificationRequestInfo(new X509Name(dn.Keys.Select(k => new DerObjectIdentifier(k)).ToList(), dn.Values.ToList()), publicKeyInfo, attributes);
            var signer = new TokenSigner(session, privateKey);
            var encoded = info.GetDerEncoded();
            signer.Stream.Write(encoded, 0, encoded.Length);
            var signature = signer.GetResult().Collect();
            return new CertificationRequest(info, (AlgorithmIdentifier)signer.AlgorithmDetails, new DerBitString(signature)).GetEncoded();
        }

        /// <summary>
        /// A CMS signature of the data with the token's key and certificate; flag 1 leaves the data
        /// out of it.
        /// </summary>
        public static byte[] PKCS7Sign_Jacarta2(this ISession session, byte[] data, IObjectHandle certificate, IObjectHandle privateKey, uint flags)
        {
            var signer = new X509CertificateParser().ReadCertificate(Attribute(session, certificate, CKA.CKA_VALUE));
            var generator = new CmsSignedDataGenerator();
            generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(new TokenSigner(session, privateKey), signer));
            generator.AddCertificates(CollectionUtilities.CreateStore(new List<X509Certificate> { signer }));
            return generator.Generate(new CmsProcessableByteArray(data), (flags & 1) == 0).GetEncoded();
        }
    }
}
