// Stand-in for Library, the binding of the Message-PRO library mespro.dll, which these machines
// lack. It is the managed class itself, with the members MessagePro.cs calls, and does their work
// with BouncyCastle: GOST R 34.10-2012 keys, PKCS#10 requests and CMS signatures.
//
// A key file is an encrypted PKCS#8 key, protected by the password that the password callback
// (or the caller) hands over. VerifyDevelopersSign checks that the library file's SHA-256 is the
// one its signature file holds; the build lays the stand-in's mespro.dll and mespro.sig.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using GARDELIX.Passwords;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Rosstandart;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Collections;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace GARDELIX.CryptoProviders.MessagePro.Cadeston
{
    public class Library
    {
        public delegate int KeysNewPasswordCallbackFun(IntPtr password, int maxLength, int newPassOrAccess, IntPtr reserved);

        public delegate int KeysPasswordCallbackFun(IntPtr password, int maxLength, int newPassOrAccess, IntPtr reserved);

        /// <summary>
        /// The parameter sets by the names MessagePro uses: the curve and whether it is 512-bit.
        /// </summary>
        private static readonly Dictionary<string, Tuple<DerObjectIdentifier, bool>> paramSets = new Dictionary<string, Tuple<DerObjectIdentifier, bool>>
        {
            { "GOST3410-2012-256-A-ParamSet", Tuple.Create(CryptoProObjectIdentifiers.GostR3410x2001CryptoProA, false) },
            { "GOST3410-2012-256-XchA-ParamSet", Tuple.Create(CryptoProObjectIdentifiers.GostR3410x2001CryptoProXchA, false) },
            { "GOST3410-2012-512-A-ParamSet", Tuple.Create(RosstandartObjectIdentifiers.id_tc26_gost_3410_12_512_paramSetA, true) },
            { "GOST3410-2012-512-B-ParamSet", Tuple.Create(RosstandartObjectIdentifiers.id_tc26_gost_3410_12_512_paramSetB, true) },
        };

        private static readonly string[] pseFiles = { "rand.opq", "kek.opq", "masks.db3", "mk.db3" };
        private const string SubjectSignToolOid = "1.2.643.100.111";

        private KeysNewPasswordCallbackFun newPasswordCallback;
        private KeysPasswordCallbackFun passwordCallback;
        private string newKeysAlgorithm;
        private readonly List<DerObjectIdentifier> dnOids = new List<DerObjectIdentifier>();
        private readonly List<string> dnValues = new List<string>();
        private X509ExtensionsGenerator extensions = new X509ExtensionsGenerator();
        private readonly List<DerObjectIdentifier> extendedKeyUsages = new List<DerObjectIdentifier>();
        private bool extendedKeyUsageCritical;
        private readonly List<PolicyInformation> policies = new List<PolicyInformation>();
        private bool policiesCritical;
        private ECPrivateKeyParameters privateKey;
        private readonly List<byte[]> caCertificates = new List<byte[]>();
        private readonly List<byte[]> crls = new List<byte[]>();
        private bool insertCertificate;
        private bool insertSigningTime;

        private class SignContext
        {
            public X509Certificate Signer;
        }

        public void ClearBuffer(string buffer)
        {
        }

        /// <summary>
        /// Starts work on a PSE: nothing is loaded yet.
        /// </summary>
        public void PKCS7Init(string psePath)
        {
            privateKey = null;
        }

        public void PKCS7Final()
        {
            privateKey = null;
            caCertificates.Clear();
            crls.Clear();
        }

        public bool VerifyDevelopersSign(string libraryPath, string signaturePath)
        {
            if (!File.Exists(libraryPath) || !File.Exists(signaturePath))
                return false;
            string digest = BitConverter.ToString(DigestUtilities.CalculateDigest("SHA-256", File.ReadAllBytes(libraryPath))).Replace("-", "");
            return string.Equals(File.ReadAllText(signaturePath).Trim(), digest, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A new PSE: its folder and its random seed.
        /// </summary>
        public void PSE_Generation(string psePath, int flags, string password, int passwordLength)
        {
            Directory.CreateDirectory(psePath);
            File.WriteAllBytes(Path.Combine(psePath, pseFiles[0]), SecureRandom.GetNextBytes(new SecureRandom(), 32));
        }

        public void PSE_Copy(string fromPath, string password, string toPath, int flags)
        {
            Directory.CreateDirectory(toPath);
            foreach (string file in pseFiles.Where(f => File.Exists(Path.Combine(fromPath, f))))
                File.Copy(Path.Combine(fromPath, file), Path.Combine(toPath, file), true);
        }

        public void SetNewKeysAlgorithm(string paramSet)
        {
            if (!paramSets.ContainsKey(paramSet))
                throw new ArgumentException("Unknown key parameters " + paramSet);
            newKeysAlgorithm = paramSet;
        }

        public void SetKeysNewPasswordCallbackFun(KeysNewPasswordCallbackFun callback)
        {
            newPasswordCallback = callback;
        }

        public void SetKeysPasswordCallbackFun(KeysPasswordCallbackFun callback)
        {
            passwordCallback = callback;
        }

        /// <summary>
        /// The password that a callback writes into a buffer of the library.
        /// </summary>
        private static char[] Ask(Func<IntPtr, int, int> callback)
        {
            IntPtr buffer = Marshal.AllocHGlobal(256);
            try
            {
                int length = Math.Min(callback(buffer, 256), 256);
                var bytes = new byte[length];
                Marshal.Copy(buffer, bytes, 0, length);
                return Encoding.ASCII.GetChars(bytes);
            }
            finally
            {
                MaskedBuffer.Destroy(buffer, 256);
            }
        }

        private char[] NewPassword() => Ask((buffer, size) => newPasswordCallback(buffer, size, 1, IntPtr.Zero));

        private char[] Password() => Ask((buffer, size) => passwordCallback(buffer, size, 0, IntPtr.Zero));

        private static char[] Chars(MaskedBuffer password) => password.CopyText().ToCharArray();

        private static void WriteKey(string keyFile, ECPrivateKeyParameters key, char[] password)
        {
            var salt = SecureRandom.GetNextBytes(new SecureRandom(), 16);
            var encrypted = EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(
                PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc.Id, password, salt, 2048, PrivateKeyInfoFactory.CreatePrivateKeyInfo(key));
            File.WriteAllBytes(keyFile, encrypted.GetEncoded());
        }

        /// <summary>
        /// The key of the file; a wrong password throws.
        /// </summary>
        private static ECPrivateKeyParameters ReadKey(string keyFile, char[] password)
        {
            var encrypted = EncryptedPrivateKeyInfo.GetInstance(File.ReadAllBytes(keyFile));
            return (ECPrivateKeyParameters)PrivateKeyFactory.DecryptKey(password, encrypted);
        }

        private static ECPublicKeyParameters PublicKey(ECPrivateKeyParameters key) =>
            new ECPublicKeyParameters(key.AlgorithmName, key.Parameters.G.Multiply(key.D).Normalize(), key.Parameters);

        /// <summary>
        /// The key as a GOST R 34.10-2012 public key: BouncyCastle itself labels keys on the
        /// CryptoPro curves as GOST R 34.10-2001 ones.
        /// </summary>
        private static SubjectPublicKeyInfo PublicKeyInfo(ECPrivateKeyParameters key)
        {
            var parameters = (ECGost3410Parameters)key.Parameters;
            var q = PublicKey(key).Q;
            int size = parameters.N.BitLength > 256 ? 64 : 32;
            var point = Enumerable.Reverse(BigIntegers.AsUnsignedByteArray(size, q.AffineXCoord.ToBigInteger()))
                .Concat(Enumerable.Reverse(BigIntegers.AsUnsignedByteArray(size, q.AffineYCoord.ToBigInteger()))).ToArray();
            var algorithm = new AlgorithmIdentifier(size == 64 ? RosstandartObjectIdentifiers.id_tc26_gost_3410_12_512 : RosstandartObjectIdentifiers.id_tc26_gost_3410_12_256,
                new Gost3410PublicKeyAlgParameters(parameters.PublicKeyParamSet, parameters.DigestParamSet));
            return new SubjectPublicKeyInfo(algorithm, new DerOctetString(point));
        }

        private static string SignatureAlgorithm(ECPrivateKeyParameters key) => key.Parameters.N.BitLength > 256
            ? "GOST3411-2012-512WITHECGOST3410-2012-512" : "GOST3411-2012-256WITHECGOST3410-2012-256";

        public void NewKeysGenerationEx(string psePath, string password, string keyFile, string keyPassword, string reserved)
        {
            var paramSet = paramSets[newKeysAlgorithm];
            var digest = paramSet.Item2 ? RosstandartObjectIdentifiers.id_tc26_gost_3411_12_512 : RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256;
            var domain = new ECGost3410Parameters(new ECNamedDomainParameters(paramSet.Item1, ECGost3410NamedCurves.GetByOid(paramSet.Item1)), paramSet.Item1, digest, null);
            var generator = new ECKeyPairGenerator("ECGOST3410");
            generator.Init(new ECKeyGenerationParameters(domain, new SecureRandom()));
            WriteKey(keyFile, (ECPrivateKeyParameters)generator.GenerateKeyPair().Private, NewPassword());
        }

        public void SetInputCodePage(int codePage)
        {
        }

        public void SetOutputCodePage(int codePage)
        {
        }

        public void SetCertificateRequestFlags(int flags)
        {
        }

        public void ResetDistinguishedName()
        {
            dnOids.Clear();
            dnValues.Clear();
        }

        public void ResetExtensions()
        {
            extensions = new X509ExtensionsGenerator();
            extendedKeyUsages.Clear();
            policies.Clear();
        }

        public void SetDistinguishedNameAttribute(string oid, string value)
        {
            dnOids.Add(new DerObjectIdentifier(oid));
            dnValues.Add(value);
        }

        /// <summary>
        /// Bit i of the mask is bit i of the X.509 KeyUsage: 1 is digitalSignature, 256 decipherOnly.
        /// </summary>
        public void SetKeyUsage(int mask, int critical)
        {
            int usage = 0;
            for (int i = 0; i < 9; i++)
                if ((mask & (1 << i)) != 0)
                    usage |= i < 8 ? 0x80 >> i : 0x8000;
            extensions.AddExtension(X509Extensions.KeyUsage, critical != 0, new KeyUsage(usage));
        }

        public void AddExtendedKeyUsage(string oid, int critical)
        {
            extendedKeyUsages.Add(new DerObjectIdentifier(oid));
            extendedKeyUsageCritical = critical != 0;
        }

        public void AddCertificatePolicy(string oid, int critical)
        {
            policies.Add(new PolicyInformation(new DerObjectIdentifier(oid)));
            policiesCritical = critical != 0;
        }

        public void SetBasicConstraints(int ca, int critical)
        {
            extensions.AddExtension(X509Extensions.BasicConstraints, critical != 0, new BasicConstraints(ca != 0));
        }

        /// <summary>
        /// The subjectSignTool extension: the name of the tool that made the key.
        /// </summary>
        public void SetSubjectSignTool()
        {
            extensions.AddExtension(new DerObjectIdentifier(SubjectSignToolOid), false, new DerUtf8String("Message-PRO"));
        }

        public void MakePSECertificateRequest(string requestFile, string psePath, string keyFile, string password, string reserved)
        {
            var key = ReadKey(keyFile, Password());
            if (extendedKeyUsages.Count > 0)
                extensions.AddExtension(X509Extensions.ExtendedKeyUsage, extendedKeyUsageCritical, new ExtendedKeyUsage(extendedKeyUsages));
            if (policies.Count > 0)
                extensions.AddExtension(X509Extensions.CertificatePolicies, policiesCritical, new CertificatePolicies(policies.ToArray()));
            var attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extensions.Generate())));
            var info = new CertificationRequestInfo(new X509Name(dnOids, dnValues), PublicKeyInfo(key), attributes);
            var signer = new Asn1SignatureFactory(SignatureAlgorithm(key), key);
            var calculator = signer.CreateCalculator();
            var encoded = info.GetDerEncoded();
            using (var stream = calculator.Stream)
                stream.Write(encoded, 0, encoded.Length);
            var signature = calculator.GetResult().Collect();
            var request = new CertificationRequest(info, (AlgorithmIdentifier)signer.AlgorithmDetails, new DerBitString(signature));
            using (var writer = new StreamWriter(requestFile))
                new PemWriter(writer).WriteObject(new Pkcs10CertificationRequest(request.GetEncoded()));
        }

        public void AddPSEPrivateKeyEx(string psePath, string password, string keyFile, MaskedBuffer keyPassword)
        {
            privateKey = ReadKey(keyFile, Chars(keyPassword));
        }

        public void ChangePrivateKeyPasswordEx(string psePath, string password, string keyFile, MaskedBuffer oldPassword, MaskedBuffer newPassword)
        {
            WriteKey(keyFile, ReadKey(keyFile, Chars(oldPassword)), Chars(newPassword));
        }

        public bool CertAndPSEPrivateKeyMatch(string certificateFile, string psePath, string keyFile)
        {
            var certificate = new PemReader(new StringReader(File.ReadAllText(certificateFile))).ReadObject() as X509Certificate;
            var key = ReadKey(keyFile, Password());
            return certificate != null && certificate.GetPublicKey() is ECPublicKeyParameters pub && pub.Q.Equals(PublicKey(key).Q);
        }

        public IntPtr GetSignCTX()
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(new SignContext()));
        }

        public void FreeSignCTX(IntPtr context)
        {
            if (context != IntPtr.Zero)
                GCHandle.FromIntPtr(context).Free();
        }

        public void AddCAFromBuffer(byte[] certificate)
        {
            caCertificates.Add(certificate);
        }

        public void AddCRLFromBuffer(byte[] crl)
        {
            crls.Add(crl);
        }

        public void AddSignerByFile(IntPtr context, string certificateFile)
        {
            var signer = new PemReader(new StringReader(File.ReadAllText(certificateFile))).ReadObject() as X509Certificate;
            ((SignContext)GCHandle.FromIntPtr(context).Target).Signer = signer ?? throw new IOException("No certificate in " + certificateFile);
        }

        public void InsertCertificateToSign(bool insert)
        {
            insertCertificate = insert;
        }

        public void InsertSigningTimeToSign(bool insert)
        {
            insertSigningTime = insert;
        }

        /// <summary>
        /// The signed attributes without the signing time, when it is not to be inserted.
        /// </summary>
        private class NoSigningTime : DefaultSignedAttributeTableGenerator
        {
            public override Org.BouncyCastle.Asn1.Cms.AttributeTable GetAttributes(IDictionary<CmsAttributeTableParameter, object> parameters) =>
                base.GetAttributes(parameters).Remove(Org.BouncyCastle.Asn1.Cms.CmsAttributes.SigningTime);
        }

        /// <summary>
        /// A CMS signature of the data with the loaded key and the context's signer, detached
        /// unless the data is to be embedded.
        /// </summary>
        public byte[] SignBufferEx(IntPtr context, byte[] data, bool detached)
        {
            var signer = ((SignContext)GCHandle.FromIntPtr(context).Target).Signer;
            if (privateKey == null || signer == null)
                throw new InvalidOperationException("No key or signer to sign with");
            var builder = new SignerInfoGeneratorBuilder();
            if (!insertSigningTime)
                builder.WithSignedAttributeGenerator(new NoSigningTime());
            var generator = new CmsSignedDataGenerator();
            generator.AddSignerInfoGenerator(builder.Build(new Asn1SignatureFactory(SignatureAlgorithm(privateKey), privateKey), signer));
            if (insertCertificate)
                generator.AddCertificates(CollectionUtilities.CreateStore(new List<X509Certificate> { signer }));
            return generator.Generate(new CmsProcessableByteArray(data), !detached).GetEncoded();
        }
    }
}
