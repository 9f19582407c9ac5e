/*
 * Exposes a native key and signing library through ICryptoProvider. CryptoPro4 reads each request
 * from a CryptoContext, turns passwords into bytes with CryptoProLib.NativePassword, and calls
 * CryptoProLib, which calls the library's exported functions and copies any output buffer into a
 * managed array. A new key gets a random serial in context.Container.Serial, and every later
 * request, signature, password check or change, certificate store and delete names the native
 * container by that serial, so GenerateKeyPair has to run first. Certificate requests go through a
 * PEM file in a per-container folder and come back as DER, and signing finds its certificate in
 * the current user's personal store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Passwords;
using GARDELIX.Tokens;

namespace GARDELIX.CryptoProviders.CryptoPro
{
    public class CryptoPro4 : ICryptoProvider
    {
        /// <summary>
        /// Holds no state of its own; every call goes through to the static native functions.
        /// </summary>
        private CryptoProLib lib;
        /// <summary>
        /// One fixed name, so each new request for a container overwrites the previous file.
        /// </summary>
        private const string StrCertificateRequestFilename = "req.pem";

        public CryptoPro4()
        {
            // Describes a software provider with a single slot.
            Info = new CryptoProviderInfo()
            {
                Hardware = false,
                SlotCount = 1,
                Type = CryptoProviderType.CryptoPro_40,
                Name = "КриптоПро CSP 4.0"
            };
            lib = new CryptoProLib();
        }
        public void Init()
        {
        }

        public void Done()
        {
        }

        /// <summary>
        /// Reads the key parameter set and signature algorithm ids from the request data. The
        /// serial is stored on the container before the native call, so it is set even if
        /// generation throws.
        /// </summary>
        public void GenerateKeyPair(CryptoContext context)
        {
            string parameterId = context.CertificateRequestData.KeyParametersId;
            string algorithm = context.CertificateRequestData.SignatureAlgorithmId;
            var containerId = GenerateContainerId();
            context.Container.Serial = containerId;

            byte[] password = CryptoProLib.NativePassword(context.Password);

            lib.GenerateKeyPair(containerId, password, parameterId, algorithm);
        }

        private string GenerateContainerId()
        {
            // Keeps the first 6 bytes of a new Guid: BitConverter gives a form like
            // 1A-2B-3C-4D-5E-6F, and removing the dashes leaves 12 uppercase hex characters such
            // as 1A2B3C4D5E6F.
            return BitConverter.ToString(Guid.NewGuid().ToByteArray(), 0, 6).Replace("-", "");
        }

        /// <summary>
        /// The native library builds the request for the container's serial from CsrDataString. The
        /// PEM bytes are written into the container folder, and that file is then read back to get
        /// the DER form that is returned.
        /// </summary>
        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            string certReqFolder = location2path(context.Container);

            if (!File.Exists(certReqFolder))
            {
                Directory.CreateDirectory(certReqFolder);
            }
            string csrPath = Path.Combine(certReqFolder, StrCertificateRequestFilename);
            string containerId = context.Container.Serial;
            byte[] csr = lib.MakeCertificateRequest(containerId, context.CertificateRequestData.CsrDataString);
           
            // The file stays in the folder after the call; DeleteKey removes it with the folder.
            File.WriteAllBytes(csrPath, csr);

            return GetDEREncodedCSR(csrPath);
        }

        /// <summary>
        /// Maps a container's Location to a folder keyed by the container's Id, not its serial. An
        /// empty value or "." becomes the app path plus gardelix, containers and the Id. A bare
        /// drive such as "D:" gets gardelix, containers and the Id appended. Any other value is
        /// used unchanged as the folder.
        /// </summary>
        private string location2path(CryptoContainer container)
        {

            string path = container.Location;
            string appPath = Shared.GetAppPath();
            if (string.IsNullOrEmpty(path) || path == ".")
            {
                path = Path.Combine(appPath, "gardelix", "containers", container.Id);
            }
            else
                if (Regex.IsMatch(path, @"^[A-z]:$"))
                {
                    path = Path.Combine(path, "gardelix", "containers", container.Id);
                }
            return path;
        }

        private byte[] GetDEREncodedCSR(string fileName)
        {
            byte[] csr = File.ReadAllBytes(fileName);

            byte[] beginMarker = Encoding.ASCII.GetBytes("-----BEGIN");
            // Bytes before the "-----BEGIN" marker, as located by KPMatch.indexOf, are dropped so
            // that only the armored block reaches the PEM decoding.
            int start = KPMatch.indexOf(csr, beginMarker);

            byte[] csrVal = new byte[csr.Length - start];
            Array.Copy(csr, start, csrVal, 0, csr.Length - start);
            // The text is decoded with the "CERTIFICATE REQUEST" label, which should match the
            // label the native library wrote into the file.
            return Utils.pem2der(Encoding.ASCII.GetString(csrVal), "CERTIFICATE REQUEST");
        }

        /// <summary>
        /// Any exception from the lookup or the native call is logged and replaced by a
        /// CryptoProviderException with a generic message; the original exception is not attached.
        /// </summary>
        public byte[] SignData(CryptoContext context, byte[] data)
        {
            try
            {
                // The signer certificate is looked up by the container's UserName. Its DER bytes
                // go to the native signer together with the data, and the signature bytes come
                // back.
                X509Certificate2 signerCert = GetSignerCert(context.Container.UserName);
                byte[] password = CryptoProLib.NativePassword(context.Password);
                return lib.SignData(context.Container.Serial, password, signerCert.RawData, data);
            }
            catch (Exception exc)
            {
                Shared.Log(exc.Message);
                Shared.Log("Ошибка подписания");
                throw new CryptoProviderException("Ошибка подписания");
            }
        }

        /// <summary>
        /// Searches the CurrentUser personal store by subject name. The last argument false means
        /// invalid or expired certificates are also matched. Returns the first match, or null when
        /// nothing matches; the store is closed on both paths.
        /// </summary>
        public X509Certificate2 GetSignerCert(string signerName)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certificates = store.Certificates.Find(
                                                X509FindType.FindBySubjectName,
                                                signerName,
                                                false
                                            );
            if (certificates.Count == 0)
            {
                store.Close();
                return null;
            }
            store.Close();
            return certificates[0];
        }

        /// <summary>
        /// With newKey set, no container is consulted and the password is accepted. Otherwise the
        /// native check for the container's serial decides.
        /// </summary>
        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            if (newKey) { return true; }
            return lib.CheckPassword(context.Container.Serial, context.Password);
        }

        /// <summary>
        /// Both passwords are converted the same way as at generation, so the old one matches the
        /// bytes the container was created with.
        /// </summary>
        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            byte[] oldPasswd = CryptoProLib.NativePassword(context.Password);
            byte[] newPasswd = CryptoProLib.NativePassword(context.NewPassword);

            lib.ChangePassword(context.Container.Serial, oldPasswd, newPasswd);
        }

        /// <summary>
        /// The native store runs first. Only if it returns does the container drop its pending
        /// request, keep the certificate and persist, so a native failure leaves the container
        /// object as it was.
        /// </summary>
        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            lib.StoreCertificate(context.Container.Serial, certificate);
            context.Container.Request = null;
            context.Container.Certificate = certificate;
            context.Container.Persist();
        }

        public bool ImportExistingKey(KeyConfig config)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Availability depends only on whether the native version check returns without throwing;
        /// the context is not read.
        /// </summary>
        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            return lib.CheckVersion();
        }

        public CryptoProviderInfo Info { get; }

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

        /// <summary>
        /// The folder path is computed exactly as in MakeCertificateRequest, so it finds the folder
        /// that held the request file.
        /// </summary>
        public void DeleteKey(CryptoContext context)
        {
            string path = location2path(context.Container);
            // The folder, if a request made it, is removed before the native container.
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            lib.DeleteContainer(context.Container.Serial);
        }

        public void ChangeSlot(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the fixed value 100 for any context.
        /// </summary>
        public int GetRemainingPasswordAttempts(CryptoContext context)
        {
            return 100;
        }
    }

    /// <summary>
    /// Thin wrappers over functions exported by cpro4.dll. Strings use the default DllImport
    /// marshalling. Buffers returned by the native side are allocated there and must go back
    /// through FreeBuffer.
    /// </summary>
    public class CryptoProLib
    {
        private const string CPRODLL = "cpro4.dll";

        [System.Runtime.InteropServices.DllImport(CPRODLL, EntryPoint = "nmh_generate_key_pair")]
        private static extern void _generateKeyPair(string containerName, byte[] password, string keyParamSet, string signAlg);

        [System.Runtime.InteropServices.DllImport(CPRODLL, EntryPoint = "make_certificate_request")]
        private static extern void _makeCertificateRequest(string containerName, string csrData, out IntPtr out_buf, out int out_len);

        /// <summary>
        /// To be called once for each buffer returned by make_certificate_request or sign_data, and
        /// only after its bytes have been copied.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(CPRODLL, EntryPoint = "free_buffer")]
        private static extern void FreeBuffer(IntPtr ptr);

        /// <summary>
        /// A nonzero result means the password was accepted.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(CPRODLL, EntryPoint = "nmh_check_password")]
        private static extern int _checkPassword(string containerName, byte[] password);

        [System.Runtime.InteropServices.DllImport(CPRODLL, EntryPoint = "check_crypto_pro_version")]
        private static extern void _checkCryptoProVersion();

        [System.Runtime.InteropServices.DllImport(CPRODLL, EntryPoint = "nmh_store_certificate")]
        private static extern void _storeCertificate(string containerName, byte[] cert, int certLength);

        [System.Runtime.InteropServices.DllImport(CPRODLL, EntryPoint = "sign_data")]
        private static extern void _signData(string containerName, byte[] pass, byte[] cert, int certLen, byte[] data, int dataLen, out IntPtr sign, out int len);

        [System.Runtime.InteropServices.DllImport(CPRODLL, EntryPoint = "nmh_change_password")]
        private static extern void _changePassword(string containerName, byte[] oldPasswd, byte[] newPasswd);

        [System.Runtime.InteropServices.DllImport(CPRODLL, EntryPoint = "delete_container")]
        private static extern void _deleteContainer(string containerName);

        public void GenerateKeyPair(string containerName, byte[] password, string keyParamSet, string signAlg)
        {
            _generateKeyPair(containerName, password, keyParamSet, signAlg);
        }
        public byte[] MakeCertificateRequest(string containerName, string csrData)
        {
            IntPtr out_buf = IntPtr.Zero;
            int out_len;

            _makeCertificateRequest(containerName, csrData, out out_buf, out out_len);

            // The length and pointer come from the native side. The bytes are copied into managed
            // memory and the native buffer is freed before returning.
            byte[] result = new byte[out_len];
            System.Runtime.InteropServices.Marshal.Copy(out_buf, result, 0, out_len); //copy out_buf into result
            FreeBuffer(out_buf);

            return result;
        }

        /// <summary>
        /// A password as cpro4 takes it: Latin-1, so each byte of the password buffer reaches the
        /// library as it is, and a zero byte at the end. Generation, check, change and signing all
        /// convert through here, so a password keeps matching itself across these calls.
        /// </summary>
        internal static byte[] NativePassword(MaskedBuffer password)
        {
            // For the password "ab" the result is the three bytes 0x61 0x62 0x00.
            return Encoding.GetEncoding("iso-8859-1").GetBytes(password.CopyText() + "\0");
        }

        /// <summary>
        /// Unlike the other wrappers, this one takes the MaskedBuffer and converts it here.
        /// </summary>
        public bool CheckPassword(string containerName, MaskedBuffer mbKeyPassword)
        {
            byte[] password = NativePassword(mbKeyPassword);
            return _checkPassword(containerName, password) != 0;
        }

        /// <summary>
        /// Any exception during the call, including a failure to load the DLL, is reported as false
        /// rather than passed on.
        /// </summary>
        public bool CheckVersion()
        {
            bool res = true;
            try
            {
                _checkCryptoProVersion();
            }
            catch
            {
                res = false;
            }
            return res;
        }

        public void StoreCertificate(string containerName, byte[] cert)
        {
            // Arrays reach native code without their length, so the length is passed explicitly.
            _storeCertificate(containerName, cert, cert.Length);
        }

        public byte[] SignData(string containerName, byte[] pass, byte[] cert, byte[] data)
        {
            IntPtr sign = IntPtr.Zero;
            int len;

            // The native side allocates the signature and returns its pointer and length.
            _signData(containerName, pass, cert, cert.Length, data, data.Length, out sign, out len);
            
            // Same pattern as for requests: the signature is copied into managed memory before the
            // native buffer is freed.
            byte[] result = new byte[len];
            System.Runtime.InteropServices.Marshal.Copy(sign, result, 0, len);
            FreeBuffer(sign);

            return result;
        }

        public void ChangePassword(string containerName, byte[] oldPasswd, byte[] newPasswd)
        {
            _changePassword(containerName, oldPasswd, newPasswd);
        }

        public void DeleteContainer(string containerName)
        {
            _deleteContainer(containerName);
        }
    }
}
