/*
 * Declares the CryptoAPI constants, enums, structures and P/Invoke signatures for advapi32 and
 * crypt32, with no state of its own. Each handle comes back as an IntPtr and is released by its
 * paired call: CryptReleaseContext, CryptDestroyHash, CryptDestroyKey, CertFreeCertificateContext
 * or CertCloseStore.
 */
using System;
using System.Runtime.InteropServices;

namespace GARDELIX.CryptoProviders.UKEP
{
    /// <summary>
    /// The CryptoAPI calls (advapi32, crypt32) that UKEP makes on the user's certificate store and
    /// on CryptoPro CSP.
    /// </summary>
    internal static class API
    {
        /// <summary>
        /// Passed as dwParam to CryptGetHashParam to read the computed hash value.
        /// </summary>
        public const uint HP_HASHVAL = 2;
        public const uint CRYPT_E_NOT_FOUND = 0x80092004;

        [Flags]
        public enum CRYPT : uint
        {
            /// <summary>
            /// Acquires a provider context with no key container, which is enough for hashing but
            /// not for private-key operations.
            /// </summary>
            VERIFYCONTEXT = 0xF0000000
        }

        public enum ALG_ID : uint
        {
            CALG_SHA1 = 0x00008004
        }

        public enum CERT_PROP_ID : uint
        {
            /// <summary>
            /// Property holding the CRYPT_KEY_PROV_INFO that ties a certificate in a store to its
            /// provider and key container.
            /// </summary>
            CERT_KEY_PROV_INFO_PROP_ID = 2
        }

        public enum AT : uint
        {
            KEYEXCHANGE = 1
        }

        public enum KP : uint
        {
            /// <summary>
            /// Key parameter that reads the certificate kept with a key in its container.
            /// </summary>
            CERTIFICATE = 26
        }

        [Flags]
        public enum ENCODING_TYPE : uint
        {
            X509_ASN_ENCODING = 0x00000001,
            PKCS_7_ASN_ENCODING = 0x00010000
        }

        /// <summary>
        /// Sequential layout mirrors the native structure field by field, so the order and types of
        /// the fields must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            public IntPtr pszObjId;
            public uint cbParameters;
            public IntPtr pbParameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_SIGN_MESSAGE_PARA
        {
            /// <summary>
            /// Must hold the marshalled size of this structure, as from Marshal.SizeOf, before the
            /// call.
            /// </summary>
            public uint cbSize;
            public ENCODING_TYPE dwMsgEncodingType;
            public IntPtr pSigningCert;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public IntPtr pvHashAuxInfo;
            public uint cMsgCert;
            public IntPtr rgpMsgCert;
            public uint cMsgCrl;
            public IntPtr rgpMsgCrl;
            public uint cAuthAttr;
            public IntPtr rgAuthAttr;
            public uint cUnauthAttr;
            public IntPtr rgUnauthAttr;
            public uint dwFlags;
            public uint dwInnerContentType;
        }

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        /// <summary>
        /// The A entry point marshals the container and provider names as ANSI strings, and phProv
        /// must later go to CryptReleaseContext.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool CryptAcquireContext(out IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, CRYPT dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptCreateHash(IntPtr hProv, ALG_ID algid, IntPtr hKey, uint dwFlags, out IntPtr phHash);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptHashData(IntPtr hHash, byte[] pbData, int dwDataLen, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetHashParam(IntPtr hHash, uint dwParam, IntPtr pbData, out uint pdwDataLen, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyHash(IntPtr hHash);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyKey(IntPtr hKey);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, IntPtr pbData, ref uint pdwDataLen, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetUserKey(IntPtr hProv, AT dwKeySpec, out IntPtr phUserKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetKeyParam(IntPtr hKey, KP dwParam, IntPtr pbData, ref uint pdwDataLen, uint dwFlags);

        /// <summary>
        /// Opens a system store of the current user by its name, such as "MY", and the handle goes
        /// back through CertCloseStore.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr CertOpenSystemStoreA(IntPtr hProv, string szSubsystemProtocol);

        /// <summary>
        /// Passing the previous context frees it and returns the next one; IntPtr.Zero as the
        /// previous context starts the walk, and a zero result ends it.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertEnumCertificatesInStore(IntPtr hCertStore, IntPtr pPrevCertContext);

        /// <summary>
        /// Called first with pvData zero to learn the size in pcbData, then again with a buffer of
        /// that size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

        /// <summary>
        /// The returned context must be freed with CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(ENCODING_TYPE dwCertEncodingType, IntPtr pbCertEncoded, uint cbCertEncoded);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

        /// <summary>
        /// With pbSignedBlob zero the call only writes the needed size to pcbSignedBlob, and a
        /// second call fills a buffer of that size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptSignMessage(IntPtr pSignPara, bool fDetachedSignature, uint cToBeSigned, IntPtr rgpbToBeSigned, IntPtr rgcbToBeSigned, IntPtr pbSignedBlob, ref uint pcbSignedBlob);
    }
}
