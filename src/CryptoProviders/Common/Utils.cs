/*
 * Parses PEM-encoded PKCS#10 certificate requests with the Windows crypt32 decoding functions, and
 * exposes the subject fields and SHA-1 fingerprints. It also holds static helpers for OID
 * encoding, PEM/DER conversion, hex and base64 conversion, random strings and a per-user registry
 * key. RequestParser turns the PEM text into DER through Utils.pem2der and passes it to the nested
 * CertificateRequest. That constructor does all native decoding and hashing up front, so the
 * properties only read stored results. Native buffers are allocated and released inside the method
 * that uses them, and no state is shared between calls to Utils.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceProcess;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using ASN1 = System.Security.Cryptography.AsnEncodedData;
using System.Runtime.InteropServices;
using System.Collections;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace GARDELIX.CryptoProviders.Common
{
    /// <summary>
    /// Read-only view of one certificate request; everything is computed once in the constructor.
    /// </summary>
    public class RequestParser
    {
        /// <summary>
        /// Holds the decoded request; the public properties all delegate to it.
        /// </summary>
        private CertificateRequest req;

        /// <summary>
        /// Throws IndexOutOfRangeException if the CERTIFICATE REQUEST begin marker is absent, and
        /// FormatException if the body is not valid base64.
        /// </summary>
        public RequestParser(string strPEMData)
        {
            req = new CertificateRequest(Utils.pem2der(strPEMData, "CERTIFICATE REQUEST"));
        }

        /// <summary>
        /// Looks up the subject commonName by its OID string key; TryGetValue leaves null when the
        /// attribute is absent or the request could not be decoded.
        /// </summary>
        public string CommonName {
            get {
                string v = null;
                req.Subject.TryGetValue("2.5.4.3", out v);
                return v;
            }
        }

        /// <summary>
        /// Same lookup for organizationName; returns null when missing.
        /// </summary>
        public string Organization {
            get {
                string v;
                req.Subject.TryGetValue("2.5.4.10", out v);
                return v;
            }
        }

        public string Title {
            get {
                string v = null;
                req.Subject.TryGetValue("2.5.4.12", out v);
                return v;
            }
        }

        /// <summary>
        /// SHA-1 over the whole DER request, as 40 uppercase hex characters with no separators.
        /// </summary>
        public string RequestFingerprint {
            get { return req.RequestFingerprint; }
        }

        /// <summary>
        /// SHA-1 over the re-encoded SubjectPublicKeyInfo, not over the raw key bits, so the
        /// algorithm identifier is part of the hash.
        /// </summary>
        public string SubjectKeyId {
            get { return req.PublicKeyFingerprint; }
        }

        // this is a rude parser for DER-formatted PKCS#10 CSRs
        class CertificateRequest
        {
            /// <summary>
            /// Encoding type and predefined structure-type constants passed as the lpszStructType
            /// argument of CryptDecodeObject and CryptEncodeObject.
            /// </summary>
            internal const uint X509_ASN_ENCODING = 0x00000001;
            internal const uint X509_CERT_REQUEST_TO_BE_SIGNED = 4;
            internal const uint X509_PUBLIC_KEY_INFO = 8;
            internal const uint X509_NAME = 7;
            /// <summary>
            /// Stay null if decoding or re-encoding fails; the hex properties then throw
            /// ArgumentNullException from BitConverter.ToString.
            /// </summary>
            private byte[] requestFingerprint;
            private byte[] pubkeyFingerprint;
            private Dictionary<string, string> dictRDNs;

            //see https://msdn.microsoft.com/en-us/library/windows/desktop/aa379567%28v=vs.85%29.aspx
            [DllImport("crypt32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
            internal static extern bool CryptDecodeObject(
                uint dwCertEncodingType,
                uint lpszStructType,
                IntPtr pbEncoded,
                uint cbEncoded,
                uint dwFlags,
                IntPtr pvStructInfo,
                out uint cbStructInfo
            );

            /// <summary>
            /// Used to turn the decoded public key structure back into DER so it can be hashed.
            /// </summary>
            [DllImport("crypt32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
            internal static extern bool CryptEncodeObject(
                uint dwCertEncodingType,
                uint lpszStructType,
                IntPtr pvStructInfo,
                IntPtr pbEncoded,
                out uint pcbEncoded
            );

            /// <summary>
            /// Converts a non-printable-string RDN value to text; with a null buffer it returns the
            /// needed size in characters, including the terminator.
            /// </summary>
            [DllImport("crypt32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
            internal static extern uint CertRDNValueToStr(
                uint dwValueType,
                ref CRYPTOAPI_BLOB pValue,
                IntPtr psz,
                uint csz
            );


            /// <summary>
            /// Decodes an X.509 Name blob into dictRDNs using the usual two-call pattern: first ask
            /// for the size, then decode into a buffer of that size.
            /// </summary>
            private void parseDistinguishedName(IntPtr nameBlob, uint nameBlobSize) {
                uint nameInfoSize = 0;
                // see https://msdn.microsoft.com/en-us/library/windows/desktop/bb540803%28v=vs.85%29.aspx
                if(CryptDecodeObject(X509_ASN_ENCODING,X509_NAME, nameBlob, nameBlobSize,
                                     0, IntPtr.Zero, out nameInfoSize) && nameInfoSize > 0) {
                    // The decoded CERT_NAME_INFO and every RDN and attribute it points to live
                    // inside this one buffer, so it stays allocated until the loops finish.
                    IntPtr pCertNameInfo = Marshal.AllocHGlobal((int)nameInfoSize);
                    if (CryptDecodeObject(X509_ASN_ENCODING,X509_NAME,nameBlob, nameBlobSize,
                                          0, pCertNameInfo,out nameInfoSize) && nameInfoSize > 0) {
                        // Copies only the top-level count and pointer; the nested arrays are read
                        // through pointer arithmetic below.
                        CERT_NAME_INFO certNameInfo = (CERT_NAME_INFO)Marshal.PtrToStructure(pCertNameInfo, typeof(CERT_NAME_INFO));

                        // An RDN can hold several attributes, so both levels are walked and every
                        // attribute lands flat in the dictionary.
                        for(int rdnI=0; rdnI < certNameInfo.cRDN; rdnI++) {
                            // Steps through the native array by the marshalled size of CERT_RDN,
                            // which must match the native layout for the offsets to be right.
                            IntPtr pRDN = IntPtr.Add(certNameInfo.rgRDN,
                                                     rdnI * Marshal.SizeOf(typeof(CERT_RDN)));
                            CERT_RDN rdn = (CERT_RDN)Marshal.PtrToStructure(pRDN, typeof(CERT_RDN));
                            for(int attrI=0; attrI < rdn.cRDNAttr; attrI++) {
                                IntPtr pRDNAttr = IntPtr.Add(rdn.rgRDNAttr,
                                                             attrI * Marshal.SizeOf(typeof(CERT_RDN_ATTR)));
                                CERT_RDN_ATTR attr = (CERT_RDN_ATTR)Marshal.PtrToStructure(pRDNAttr,typeof(CERT_RDN_ATTR));
                                string val = "";
                                // Value type 4 is a printable string; its bytes are not
                                // null-terminated, so the explicit cbData length bounds the read.
                                if (attr.dwValueType == 4) {  // Printable String
                                    // Reads exactly cbData bytes as ANSI text.
                                    val = Marshal.PtrToStringAnsi (attr.Value.pbData, (int)attr.Value.cbData);
                                }
                                else { // slower, but more robust
                                    // see https://msdn.microsoft.com/en-us/library/windows/desktop/aa381252%28v=vs.85%29.aspx
                                    uint valSize = CertRDNValueToStr(attr.dwValueType,
                                                                     ref attr.Value, IntPtr.Zero,0);
                                    // The size is counted in wide characters.
                                    IntPtr valBuffer = Marshal.AllocHGlobal((int)valSize * sizeof(char));
                                    // Second call fills the buffer sized by the first call.
                                    CertRDNValueToStr(attr.dwValueType, ref attr.Value, valBuffer, valSize);
                                    // Reads up to the terminator that the second call writes.
                                    val = Marshal.PtrToStringUni (valBuffer);
                                    Marshal.FreeHGlobal(valBuffer);
                                }
                                // When the same object identifier appears twice in the subject,
                                // the first value is kept.
                                string oid = Marshal.PtrToStringAnsi(attr.pszObjId);
                                // Checked with ContainsKey because Dictionary.Add throws on a
                                // duplicate key.
                                if (!dictRDNs.ContainsKey(oid))
                                    dictRDNs.Add(oid,val);
                            }
                        }
                    }
                    // Released after the loops, because the strings have already been copied into
                    // managed memory.
                    Marshal.FreeHGlobal(pCertNameInfo);
                }
            }

            /// <summary>
            /// Never null: it is created before decoding, so a failed decode yields an empty
            /// dictionary.
            /// </summary>
            public Dictionary<string, string> Subject {
                get { return dictRDNs; }
            }

            /// <summary>
            /// Uppercase hex without dashes, e.g. bytes 0A 1B become "0A1B".
            /// </summary>
            public string RequestFingerprint {
                get { return BitConverter.ToString(requestFingerprint).Replace("-", ""); }
            }

            public string PublicKeyFingerprint {
                get { return BitConverter.ToString(pubkeyFingerprint).Replace("-", ""); }
            }

            /// <summary>
            /// Decodes the DER request, computes both fingerprints and fills the subject map; on
            /// decode failure only the request fingerprint is set.
            /// </summary>
            public CertificateRequest(byte[] data) {
                IntPtr blob = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, blob, data.Length);
                uint certRequestInfoSize = 0;

                // The request fingerprint is computed from the managed bytes before any native
                // decoding, so it exists even for undecodable input.
                SHA1 shaProvider = new SHA1Managed();
                requestFingerprint = shaProvider.ComputeHash(data);
                dictRDNs = new Dictionary<string, string>();

                // First call with a null output pointer only reports the size the decoded
                // CERT_REQUEST_INFO needs.
                if(CryptDecodeObject(X509_ASN_ENCODING,X509_CERT_REQUEST_TO_BE_SIGNED,blob,(uint)data.Length,0,
                                     IntPtr.Zero,out certRequestInfoSize) && certRequestInfoSize > 0) {
                    IntPtr pCertRequestInfo = Marshal.AllocHGlobal((int)certRequestInfoSize);
                    if(CryptDecodeObject(X509_ASN_ENCODING,X509_CERT_REQUEST_TO_BE_SIGNED,blob,(uint)data.Length,0,
                                         pCertRequestInfo,out certRequestInfoSize) && certRequestInfoSize > 0) {
                        // The Subject and SubjectPublicKeyInfo fields hold pointers into
                        // pCertRequestInfo, so that buffer must outlive the re-encoding and the
                        // name parsing below.
                        CERT_REQUEST_INFO certRequestInfo = (CERT_REQUEST_INFO)Marshal.PtrToStructure(pCertRequestInfo,
                                                                                                      typeof(CERT_REQUEST_INFO));
                        certRequestInfoSize = 0;
                        // The public key struct is copied to native memory because
                        // CryptEncodeObject takes a pointer to the structure to encode.
                        IntPtr pPubKeyInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CERT_PUBLIC_KEY_INFO)));
                        Marshal.StructureToPtr(certRequestInfo.SubjectPublicKeyInfo, pPubKeyInfo, true);
                        // Size query first; the second call writes the DER bytes into a buffer of
                        // that size.
                        if(CryptEncodeObject(X509_ASN_ENCODING,X509_PUBLIC_KEY_INFO,pPubKeyInfo,IntPtr.Zero, out certRequestInfoSize) &&
                           certRequestInfoSize > 0) {
                            IntPtr pEncodedPubKeyInfo = Marshal.AllocHGlobal((int)certRequestInfoSize);
                            CryptEncodeObject(X509_ASN_ENCODING,X509_PUBLIC_KEY_INFO,pPubKeyInfo,pEncodedPubKeyInfo, out certRequestInfoSize);
                            byte[] pubkey = new byte[certRequestInfoSize];
                            Marshal.Copy(pEncodedPubKeyInfo, pubkey, 0, (int)certRequestInfoSize);
                            Marshal.FreeHGlobal(pEncodedPubKeyInfo);
                            // Hashes the DER SubjectPublicKeyInfo; this is the value behind
                            // SubjectKeyId.
                            pubkeyFingerprint = shaProvider.ComputeHash(pubkey);
                        }
                        Marshal.FreeHGlobal(pPubKeyInfo);

                        // Runs before pCertRequestInfo is freed because the subject blob points
                        // into it.
                        parseDistinguishedName(certRequestInfo.Subject.pbData,certRequestInfo.Subject.cbData);
                    }
                    // Freed only after all data pointing into it has been copied out.
                    Marshal.FreeHGlobal(pCertRequestInfo);
                }
                // The encoded input copy is released last, since decoding reads from it.
                Marshal.FreeHGlobal(blob);
            }

            /// <summary>
            /// Sequential managed mirrors of the crypt32 structures; field order and types must
            /// match the native layout because PtrToStructure and StructureToPtr copy them field by
            /// field.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
            internal struct CERT_NAME_INFO {
                internal uint cRDN;
                internal IntPtr rgRDN;
            }

            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
            internal struct CERT_PUBLIC_KEY_INFO {
                internal CRYPT_ALGORITHM_IDENTIFIER Algorithm;
                internal CRYPT_BIT_BLOB PublicKey;
            }

            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
            internal struct CERT_RDN {
                internal uint cRDNAttr;
                internal IntPtr rgRDNAttr;
            }

            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
            internal struct CERT_RDN_ATTR {
                internal IntPtr pszObjId;
                internal uint dwValueType;
                internal CRYPTOAPI_BLOB Value;
            }

            /// <summary>
            /// Decoded to-be-signed part of a PKCS#10 request; Subject is still an encoded Name
            /// blob that parseDistinguishedName decodes separately.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
            internal struct CERT_REQUEST_INFO {
                internal uint dwVersion;
                internal CRYPTOAPI_BLOB Subject;
                internal CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
                internal uint cAttribute;
                internal IntPtr rgAttribute;
            }

            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
            internal struct CRYPTOAPI_BLOB {
                internal uint cbData;
                internal IntPtr pbData;
            }

            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
            internal struct CRYPT_ALGORITHM_IDENTIFIER {
                internal IntPtr pszObjId;
                internal CRYPTOAPI_BLOB Parameters;
            }

            /// <summary>
            /// Bit string as crypt32 returns it; cUnusedBits counts padding bits in the last byte.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
            internal struct CRYPT_BIT_BLOB {
                internal uint cbData;
                internal IntPtr pbData;
                internal uint cUnusedBits;
            }
        }
    }

    /// <summary>
    /// Stateless static helpers shared by the crypto providers.
    /// </summary>
    public class Utils
    {
        
        /// <summary>
        /// Encodes a dotted OID into DER content bytes, optionally prefixed with tag 0x06 and a
        /// single length byte. For example, 1.2.840.113549 gives 2A 86 48 86 F7 0D, or 06 06 2A 86
        /// 48 86 F7 0D with the tag.
        /// </summary>
        public static byte[] oid2bytes(string oid, bool bAddAsnTag)
        {

            List<byte> bytes = new List<byte>();
            string[] split = oid.Split('.');

            // Fewer than two arcs gives an empty array, with no tag even when one is requested.
            if (split.Length < 2)
                return bytes.ToArray();

            // The first two arcs share one byte: 1 and 2 give 1*40+2 = 42 = 0x2A. Convert.ToByte
            // throws on arcs above 255.
            bytes.Add((byte)(Convert.ToByte(split[0]) * 40 + Convert.ToByte(split[1])));


            for (int idx = 2; idx < split.Length; idx++)
            {
                int number = Convert.ToInt32(split[idx]);
                // Arcs up to 127 fit in one byte; larger ones use base-128 groups, most
                // significant first, with the high bit set on every byte but the last.
                if(number > 127)
                {
                    var stack = new Stack<byte>();

                    // Groups are pushed least significant first and Stack enumerates in reverse.
                    // For 840: 840 & 0x7F = 0x48 is pushed without the continuation bit, then 6 |
                    // 0x80 = 0x86, giving 86 48.
                    while(number > 127)
                    {
                        var b = (byte)(number & 0x7F);
                        number >>= 7;

                        if(stack.Count > 0)
                            b |= 0x80;

                        stack.Push(b);
                    }

                    // The remaining top group always gets the continuation bit, because at least
                    // one lower group was pushed.
                    stack.Push((byte)(number | 0x80));
                    bytes.AddRange(stack);
                }
                else
                {
                    bytes.Add((byte)(number & 0xFF));
                }
            }

            // The length is written as one byte holding the content length, so it is placed after
            // the tag by inserting it at index 0 first.
            if (bAddAsnTag == true)
            {
                bytes.Insert(0, (byte)(bytes.Count & 0xFF));
                bytes.Insert(0, (byte)0x06); // ASN.1 Object Identifier
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Colon-separated uppercase hex of oid2bytes, e.g. "1.2.840" without the tag gives
        /// "2A:86:48".
        /// </summary>
        public static string oid2der(string oid, bool bAddAsnTag)
        {
            var val = new StringBuilder();
            foreach (byte b in oid2bytes(oid, bAddAsnTag))
            {
                if (val.Length > 0)
                    val.Append(":");
                val.Append(string.Format("{0:X2}", b));
            }
            return val.ToString();
        }

        /// <summary>
        /// Inverse of oid2bytes: turns DER OID bytes back into dotted text.
        /// </summary>
        public static string der2oid(byte[] oid, bool bHasAsnTag)
        {
            if (bHasAsnTag == true)
            {
                // With a tag, returns null unless the first byte is 0x06 and the length byte
                // equals the remaining byte count.
                if ((oid[0] != 0x06) || (oid.Length != (oid[1] + 2)))
                    return null;
                oid = oid.Skip(2).ToArray();
            }

            var sb = new StringBuilder();
            // Splits the first byte back into two arcs: 0x2A = 42 gives 42/40 = 1 and 42%40 = 2.
            sb.Append((oid[0] / 40)).Append(".").Append(oid[0] % 40);

            int number = 0;
            foreach (byte b in oid.Skip(1))
            {
                if ((b & 0x80) > 0)
                {
                    // Each byte with the high bit set adds its 7 bits and shifts left by 7. For 86
                    // 48: (0+6)<<7 = 768, then 768+0x48 = 840, emitted when the byte without the
                    // high bit arrives.
                    number = (number + (b & 0x7f)) << 7;
                }
                else
                {
                    number += (b & 0x7f);

                    sb.Append(".").Append(Convert.ToString(number));

                    number = 0;
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// Wraps DER bytes in BEGIN/END lines with base64 lines of at most width characters, each
        /// ending in "\n"; the END line has no trailing newline.
        /// </summary>
        public static string der2pem(byte[] der, string what, int width=64)
        {
            string base64 = System.Convert.ToBase64String(der);
            StringBuilder sbPEM = new StringBuilder();
            sbPEM.Append("-----BEGIN ")
                .Append(what)
                .Append("-----\n");
            // For empty input the loop does not run and only the two marker lines are produced.
            while (base64.Length > 0)
            {
                if (base64.Length > width)
                {
                    sbPEM.Append(base64.Substring(0, width))
                        .Append("\n");
                    base64 = base64.Substring(width);
                }
                else
                {
                    sbPEM.Append(base64)
                       .Append("\n");
                    break;
                }
            }
            sbPEM.Append("-----END ")
                   .Append(what)
                   .Append("-----");

            return sbPEM.ToString();
        }

        public static byte[] pem2der(string pem, string what)
        {
            // Takes the text between the first BEGIN marker and the next END marker; a missing
            // begin marker throws IndexOutOfRangeException. The line breaks left in the body are
            // accepted because FromBase64String skips whitespace.
            string base64 = pem.Split(new[]{"-----BEGIN " + what + "-----"}, StringSplitOptions.None)[1].Split(new[] { "-----END " + what + "-----" }, StringSplitOptions.None)[0];
            return Convert.FromBase64String(base64);
        }

        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }

        /// <summary>
        /// SHA-1 of the bytes as 40 uppercase hex characters, the same format as the request
        /// fingerprints.
        /// </summary>
        public static string Fingerprint(byte[] bytes)
        {
            SHA1 sha = new SHA1Managed();
            return Utils.ByteArrayToString(sha.ComputeHash(bytes));
        }

        /// <summary>
        /// Returns null instead of throwing for malformed or null input.
        /// </summary>
        public static byte[] Base64Decode(string strBase64EncodedString)
        {
            try
            {
                return Convert.FromBase64String(strBase64EncodedString);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the per-user CA key for writing, creating it on first use; the caller owns the
        /// returned key and should dispose it.
        /// </summary>
        public static RegistryKey GetCARegistryKey()
        {
            string RegKeyBase = @"Software\GARDELIX\CA";
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(RegKeyBase, true);
            if (rk == null)
            {
                rk = Registry.CurrentUser.CreateSubKey(RegKeyBase);
            }
            return rk;
        }

        /// <summary>
        /// Picks each character as a random byte modulo the alphabet size; with the default
        /// 16-character alphabet every character is equally likely, since 256 is a multiple of 16.
        /// An empty alphabet throws DivideByZeroException.
        /// </summary>
        public static string GenerateRandomString(int length = 8, string alphabet = "0123456789ABCDEF")
        {
            var crypto = new RNGCryptoServiceProvider();
            var data = new byte[length];
            var sb = new StringBuilder();
            crypto.GetBytes(data);
            var alphabetLength = alphabet.Length;
            foreach (byte b in data)
            {
                // The result always has exactly length characters.
                sb.Append(alphabet[b % alphabetLength]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns "" for null and returns the string unchanged when shortening would not make it
        /// shorter. For example, a 12-character "0123456789AB" with the defaults becomes
        /// "0123...89AB".
        /// </summary>
        public static string TruncateString(string str, int head = 4, int tail = 4)
        {
            if (str == null)
                return "";
            // With head+tail+3 equal to the length, the result has the same length as the input.
            if (head + tail + 3 > str.Length)
                return str;

            return str.Substring(0, head) + "..." + str.Substring(str.Length - tail);
        }

        /// <summary>
        /// Uses the first 6 bytes of a new GUID, giving 12 uppercase hex characters.
        /// </summary>
        public static string GenerateContainerId()
        {
            return BitConverter.ToString(Guid.NewGuid().ToByteArray(), 0, 6).Replace("-", "");
        }


        public static string HexStr2Base64(string hex)
        {
            return Convert.ToBase64String(HexStr2Hex(hex));
        }

        /// <summary>
        /// Parses two hex digits per byte, in either case. An odd trailing digit is dropped, so
        /// "0A1" gives the single byte 0x0A; non-hex digits throw FormatException.
        /// </summary>
        public static byte[] HexStr2Hex(string hex)
        {
            // Integer division sizes the array, so an empty string gives an empty array. For
            // example, HexStr2Base64 on "0001FF" yields bytes 00 01 FF and the text "AAH/".
            var raw = new byte[hex.Length / 2];
            for (int i = 0; i < raw.Length; i++)
            {
                raw[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return raw;
        }
    }
}
