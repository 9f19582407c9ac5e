/*
 * Finds certificates for signing through a Windows GOST cryptographic provider and signs data with
 * them as a PKCS#7 message. EnumerateCertificates merges two sources keyed by thumbprint: the
 * current user's "My" store, filtered to non-CA certificates that carry key-provider info, and the
 * key-exchange certificate of each key container the provider lists. Container entries overwrite
 * store entries that have the same thumbprint, and both sources drop certificates whose signature
 * algorithm OID starts with 1.2.840.113549. SignData signs with the static ActiveCert, which must
 * be set beforehand, while most other interface members return fixed values or throw
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Tokens;

namespace GARDELIX.CryptoProviders.UKEP
{
    /// <summary>
    /// Collects non-CA, non-RSA-family certificates that have a private key, both from the user's
    /// "My" store and from CryptoPro GOST key containers, keyed by thumbprint.
    /// It is the provider of the qualified keys (УКЭП) whose certificates with private keys are in the
    /// user's "My" store under CryptoPro CSP; such a key has no password of ours and signs with
    /// the certificate that LoadKey made active.
    /// </summary>
    public class UKEP : ICryptoProvider
    {
        /// <summary>
        /// Process-wide and settable from anywhere. SignData reads it on every call, and when it is
        /// null Sign returns null instead of signing.
        /// </summary>
        public static X509Certificate2 ActiveCert { get; set; }

        public UKEP()
        {
            // Info is a get-only auto-property, so this constructor is the only place it can be
            // assigned.
            Info = new CryptoProviderInfo()
            {
                Hardware = false,
                SlotCount = 1,
                Type = CryptoProviderType.UKEP,
                Name = "УКЭП"
            };
        }

        /// <summary>
        /// Produces upper-case hex with the separators removed, so {0x0A, 0xFF} gives "0AFF". A
        /// null input stays null.
        /// </summary>
        private static string BytesToHexString(byte[] value)
        {
            if (value == null)
                return null;
            return BitConverter.ToString(value).Replace("-", "");
        }

        /// <summary>
        /// Computes a SHA-1 digest through a verify-only context of the GOST provider and returns
        /// it as hex. It returns null when the context cannot be acquired, but an empty string when
        /// any later hashing step fails, so callers see two different failure values.
        /// </summary>
        private static string fingerprint(byte[] arrbData)
        {
            IntPtr hProvHandle = IntPtr.Zero;

            if (!API.CryptAcquireContext(
                out hProvHandle,
                null,
                "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider",
                75,
                API.CRYPT.VERIFYCONTEXT))
            {
                return null;
            }

            // A SHA-1 digest is 20 bytes, so the buffer and length are sized for that.
            // CryptGetHashParam writes back the number of bytes it filled, and that count is used
            // for the copy.
            uint dwParamLen = 20;

            IntPtr ptr = Marshal.AllocHGlobal((int)dwParamLen);

            string fingerprint = "";

            try
            {
                byte[] bytes = new byte[20];

                IntPtr hHash;

                if (API.CryptCreateHash(hProvHandle, API.ALG_ID.CALG_SHA1, IntPtr.Zero, 0, out hHash))
                {
                    if (API.CryptHashData(hHash, arrbData, arrbData.Length, 0))
                    {
                        if (API.CryptGetHashParam(hHash, API.HP_HASHVAL, ptr, out dwParamLen, 0))
                        {
                            Marshal.Copy(ptr, bytes, 0, (int)dwParamLen);
                            fingerprint = BytesToHexString(bytes);
                        }
                    }
                    // Runs only when the hash object was created, whether or not hashing then
                    // succeeded.
                    API.CryptDestroyHash(hHash);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            API.CryptReleaseContext(hProvHandle, 0);

            return fingerprint;
        }

        /// <summary>
        /// Walks the current user's "My" store and keeps each certificate that passes the CA, key
        /// and algorithm filters. It throws if the store cannot be opened, and also throws if the
        /// provider context fails, closing the store first in that case.
        /// </summary>
        static Dictionary<string, X509Certificate2> enum_certs()
        {
            IntPtr pCertContext = IntPtr.Zero;
            Dictionary<string, X509Certificate2> certList = new Dictionary<string, X509Certificate2>();

            IntPtr hSystemStore = API.CertOpenSystemStoreA(IntPtr.Zero, "My");

            if (hSystemStore == IntPtr.Zero)
                throw new Exception($"CertOpenSystemStore ошибка 0x{API.GetLastError():X8}");

            IntPtr hProvHandle = IntPtr.Zero;

            API.CryptAcquireContext(
                out hProvHandle,
                null,
                "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider",
                75,
                API.CRYPT.VERIFYCONTEXT);

            if (hProvHandle == IntPtr.Zero)
            {
                API.CertCloseStore(hSystemStore, 0);
                throw new Exception($"CryptAcquireContext ошибка 0x{API.GetLastError():X8}");
            }

            while (true)
            {
                // Passing the previous context back continues the enumeration; the API releases
                // that previous context, so pCertContext must not be used after this call.
                pCertContext = API.CertEnumCertificatesInStore(hSystemStore, pCertContext);

                if (pCertContext == IntPtr.Zero)
                    break;

                X509Certificate2 cert = new X509Certificate2(pCertContext);

                // A certificate is skipped only when its basic-constraints extension marks it as a
                // certificate authority. A certificate with no such extension counts as non-CA.
                var extensions = cert.Extensions.GetEnumerator();
                bool isCA = false;
                while (extensions.MoveNext())
                {
                    var ext = extensions.Current;
                    if (ext.Oid.Value == "2.5.29.19")
                    {
                        var basicConstraints = (X509BasicConstraintsExtension)ext;
                        if (basicConstraints.CertificateAuthority)
                        {
                            isCA = true;
                            break;
                        }
                    }
                }

                if (isCA)
                    continue;

                // Size probe with a null buffer. Only a failure reported as CRYPT_E_NOT_FOUND
                // marks the certificate as keyless, and any other failure leaves withKey true.
                uint dwPropId = 0;

                var withKey = true;

                if (!API.CertGetCertificateContextProperty(pCertContext, (uint)API.CERT_PROP_ID.CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref dwPropId))
                {
                    if (API.GetLastError() == API.CRYPT_E_NOT_FOUND)
                    {
                        withKey = false;
                    }
                }

                if (withKey)
                {
                    // Certificates whose signature algorithm OID lies under 1.2.840.113549 are
                    // left out, and the rest are keyed by thumbprint.
                    if (!cert.SignatureAlgorithm.Value.StartsWith("1.2.840.113549"))
                    {
                        certList.Add(cert.Thumbprint, cert);
                    }
                }
            }

            // Reached only after enumeration returns zero, at which point the last context has
            // already been handed back to the store API.
            API.CertCloseStore(hSystemStore, 0);
            API.CryptReleaseContext(hProvHandle, 0);
            return certList;
        }

        /// <summary>
        /// Opens each container the provider lists and reads the certificate attached to its
        /// key-exchange key. Containers that cannot be opened, or that have no key-exchange key or
        /// no certificate, are skipped. The method throws only when the first verify context fails.
        /// </summary>
        static Dictionary<string, X509Certificate2> enum_certs_in_containers()
        {
            Dictionary<string, X509Certificate2> certList = new Dictionary<string, X509Certificate2>();
            IntPtr hProvHandle = IntPtr.Zero;

            API.CryptAcquireContext(
                out hProvHandle,
                null,
                "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider",
                75,
                API.CRYPT.VERIFYCONTEXT);

            if (hProvHandle == IntPtr.Zero)
            {
                throw new Exception($"CryptAcquireContext ошибка 0x{API.GetLastError():X8}");
            }

            // Container enumeration starts with CRYPT_FIRST, and every later call uses CRYPT_NEXT.
            // Each name is fetched by a size probe with a null buffer, then by a second call into
            // a buffer of that size.
            const uint CRYPT_FIRST = 0x00000001;
            const uint CRYPT_NEXT = 0x00000002;
            const uint PP_ENUMCONTAINERS = 2;

            uint flags = CRYPT_FIRST;
            uint length = 0;

            // The loop ends when the probe fails, which normally happens at the end of the list,
            // or when it reports a zero length.
            while (API.CryptGetProvParam(hProvHandle, PP_ENUMCONTAINERS, IntPtr.Zero, ref length, flags))
            {
                if (length == 0)
                    break;
                IntPtr data = Marshal.AllocHGlobal((int)length);
                // On failure flags is not advanced, so the same call is repeated with the current
                // flags.
                if (!API.CryptGetProvParam(hProvHandle, PP_ENUMCONTAINERS, data, ref length, flags))
                {
                    Marshal.FreeHGlobal(data);
                    continue;
                }

                // The name comes back as a null-terminated ANSI string, and it is used to open
                // that one container with no flags.
                string containerName = Marshal.PtrToStringAnsi(data);

                IntPtr hProv = IntPtr.Zero;

                if (API.CryptAcquireContext(
                    out hProv,
                    containerName,
                    "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider", 
                    75,
                    0))
                {
                    IntPtr pKey = IntPtr.Zero;

                    // Only the key-exchange key's certificate is read, so a container that holds
                    // only a signature key adds nothing.
                    if (API.CryptGetUserKey(hProv, API.AT.KEYEXCHANGE, out pKey))
                    {
                        // Reset because length still holds the container name size.
                        length = 0;
                        // Same probe-then-fetch pattern as for the container name: this call only
                        // learns the size of the certificate.
                        if (API.CryptGetKeyParam(pKey, API.KP.CERTIFICATE, IntPtr.Zero, ref length, 0))
                        {
                            IntPtr pCertData = Marshal.AllocHGlobal((int)length);
                            if (API.CryptGetKeyParam(pKey, API.KP.CERTIFICATE, pCertData, ref length, 0))
                            {
                                // Chip-Doc with its CSP/PKCS#11 does not place .Extensions section into returned X509 structure
                                // However, with Chip-Doc .SignatureAlgorithm is CN=GOST R 34.11-94/94/2001
                                // We exclude all PKCS-aligned junk here
                                IntPtr pX509 = API.CertCreateCertificateContext(API.ENCODING_TYPE.X509_ASN_ENCODING, pCertData, length);

                                if (pX509 != IntPtr.Zero)
                                {
                                    X509Certificate2 cert = new X509Certificate2(pX509);
                                    // Within this method, the first certificate seen for a
                                    // thumbprint is kept. EnumerateCertificates later lets these
                                    // entries replace the ones from the store.
                                    if (!cert.SignatureAlgorithm.Value.StartsWith("1.2.840.113549") && !certList.ContainsKey(cert.Thumbprint))
                                    {
                                        certList[cert.Thumbprint] = cert;
                                    }
                                    API.CertFreeCertificateContext(pX509);
                                }
                            }
                            Marshal.FreeHGlobal(pCertData);
                        }
                        API.CryptDestroyKey(pKey);
                    }
                    API.CryptReleaseContext(hProv, 0);
                }

                Marshal.FreeHGlobal(data);
                // Set only after a container has been handled, so the next probe asks for the
                // following name.
                flags = CRYPT_NEXT;
            }

            API.CryptReleaseContext(hProvHandle, 0);
            return certList;
        }

        /// <summary>
        /// Public wrapper that returns the same null or empty-string results as the private helper.
        /// </summary>
        public string Fingerprint(byte[] bytes)
        {
            return fingerprint(bytes);
        }

        /// <summary>
        /// Queries both sources on every call, and an exception from either one propagates. Store
        /// entries come first and container entries overwrite them, so a thumbprint found in both
        /// maps to the container's certificate object.
        /// </summary>
        public Dictionary<string, X509Certificate2> EnumerateCertificates()
        {
            var certificates = enum_certs();
            var containerCertificates = enum_certs_in_containers();

            containerCertificates.ToList().ForEach(x => certificates[x.Key] = x.Value);

            return certificates;
        }

        /// <summary>
        /// Fills a CRYPT_SIGN_MESSAGE_PARA, copies it to unmanaged memory and calls
        /// CryptSignMessage twice: first with a null output to learn the size, then into a buffer
        /// of that size. Passing true as the second argument asks for a detached signature over one
        /// data buffer, and the signing certificate is included in the message.
        /// </summary>
        public static byte[] signData(X509Certificate2 cert, byte[] data)
        {
            byte[] signature = null;

            Exception error = null;

            API.CRYPT_SIGN_MESSAGE_PARA signMessagePara = new API.CRYPT_SIGN_MESSAGE_PARA();

            signMessagePara.cbSize = (UInt32)Marshal.SizeOf(typeof(API.CRYPT_SIGN_MESSAGE_PARA));

            signMessagePara.dwMsgEncodingType = API.ENCODING_TYPE.PKCS_7_ASN_ENCODING | API.ENCODING_TYPE.X509_ASN_ENCODING;
            signMessagePara.pSigningCert = cert.Handle;

            // The certificate's own signature algorithm OID is passed as the hash algorithm
            // identifier. It is an ANSI copy and is freed after signing.
            IntPtr hashOid = Marshal.StringToHGlobalAnsi(cert.SignatureAlgorithm.Value);

            signMessagePara.HashAlgorithm.pszObjId = hashOid;
            // The message carries one certificate, given as a one-element array that holds the
            // certificate's handle.
            signMessagePara.cMsgCert = 1;
            IntPtr msgCert = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(msgCert, cert.Handle);
            signMessagePara.rgpMsgCert = msgCert;

            // CryptSignMessage takes arrays of data pointers and lengths. With one buffer,
            // msgDataPtr holds a single pointer to the copied data and msgLengthPtr holds a single
            // 32-bit length.
            IntPtr dataPtr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, dataPtr, data.Length);
            IntPtr msgDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(msgDataPtr, dataPtr);

            IntPtr msgLengthPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
            Marshal.WriteInt32(msgLengthPtr, data.Length);

            IntPtr pSignMessagePara = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(API.CRYPT_SIGN_MESSAGE_PARA)));
            // The last argument is false because the destination block is freshly allocated and
            // holds no structure to release.
            Marshal.StructureToPtr(signMessagePara, pSignMessagePara, false);

            UInt32 signMessageLength = 0;
            if (API.CryptSignMessage(pSignMessagePara, true, 1, msgDataPtr, msgLengthPtr, IntPtr.Zero, ref signMessageLength))
            {
                IntPtr pbSignedBlob = Marshal.AllocHGlobal((int)signMessageLength);
                if (API.CryptSignMessage(pSignMessagePara, true, 1, msgDataPtr, msgLengthPtr, pbSignedBlob, ref signMessageLength))
                {
                    signature = new byte[signMessageLength];
                    Marshal.Copy(pbSignedBlob, signature, 0, (int)signMessageLength);
                }
                else
                    error = new Exception($"Ошибка вычисления подписи 4 0x{API.GetLastError():X8}");

                Marshal.FreeHGlobal(pbSignedBlob);
            }
            else
                error = new Exception($"Ошибка вычисления подписи 3 0x{API.GetLastError():X8}");

            // Errors are held until every unmanaged block has been freed and are thrown
            // afterwards, so a failed signing still releases its memory.
            Marshal.FreeHGlobal(hashOid);
            Marshal.FreeHGlobal(pSignMessagePara);
            Marshal.FreeHGlobal(msgLengthPtr);
            Marshal.FreeHGlobal(msgDataPtr);
            Marshal.FreeHGlobal(dataPtr);
            Marshal.FreeHGlobal(msgCert); 
            if (error != null)
                throw error;
            return signature;
        }

        /// <summary>
        /// A null certificate gives null rather than an exception, while null data fails inside
        /// signData when data.Length is read.
        /// </summary>
        public byte[] Sign(X509Certificate2 certificate, byte[] data)
        {
            if (certificate == null)
                return null;

            return signData(certificate, data);
        }

        public CryptoProviderInfo Info { get; }

        public void Init()
        {
        }

        public void Done()
        {
        }

        /// <summary>
        /// The context is ignored, and the static ActiveCert alone decides which certificate signs.
        /// </summary>
        public byte[] SignData(CryptoContext context, byte[] data)
        {
            return Sign(ActiveCert, data);
        }

        /// <summary>
        /// Always returns true, and the context and newKey are not examined.
        /// </summary>
        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            // The CSP asks for the key's PIN itself when it signs.
            return true;
        }

        /// <summary>
        /// Reports the container as available whatever the context holds.
        /// </summary>
        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            return true;
        }

        /// <summary>
        /// Returns a fixed value, and no attempt counter is queried.
        /// </summary>
        public int GetRemainingPasswordAttempts(CryptoContext context)
        {
            return 100;
        }

        /// <summary>
        /// This member and every member after it throw NotImplementedException, so these operations
        /// cannot be routed to this provider.
        /// </summary>
        public void GenerateKeyPair(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            throw new NotImplementedException();
        }

        public bool ImportExistingKey(KeyConfig config)
        {
            throw new NotImplementedException();
        }

        public List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts)
        {
            throw new NotImplementedException();
        }

        public void SaveMetadata(CryptoContext context, byte[] data)
        {
            throw new NotImplementedException();
        }

        public byte[] LoadMetadata(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public void TokenPluggedIn(PhysicalToken physicalToken)
        {
            throw new NotImplementedException();
        }

        public void TokenRemoved(PhysicalToken physicalToken)
        {
            throw new NotImplementedException();
        }

        public List<string> Enumerate()
        {
            throw new NotImplementedException();
        }

        public void DeleteKey(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public void ChangeSlot(CryptoContext context)
        {
            throw new NotImplementedException();
        }
    }
}
