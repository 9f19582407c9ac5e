/*
 * Manages file-based key containers through a native crypto library wrapper. Each container is a
 * directory holding the library's key-store files, a private key file, request and certificate PEM
 * files, and a "serial" text file. Operations on an existing container first resolve and verify
 * its directory through LoadPSE, then wrap their native calls between PKCS7Init and PKCS7Final.
 * Passwords reach the library either as direct arguments or through callbacks that read
 * currentPassword or newPassword, so the field must be set before the callback is registered. The
 * key lifecycle runs GenerateKeyPair (keyn.der), then MakeCertificateRequest (req.pem), then
 * StoreCertificate, which promotes keyn.der to key.der for SignData and the password operations.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows.Forms;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.MessagePro.Cadeston;
using GARDELIX.Tokens;

namespace GARDELIX.CryptoProviders.MessagePro
{
    public class MessagePro : ICryptoProvider
    {
        /// <summary>
        /// One wrapper instance is shared by every operation of this provider, so settings made on
        /// it, such as the distinguished name or registered callbacks, persist between calls.
        /// </summary>
        private Library dll = null;

        /// <summary>
        /// Set once to the working directory at construction; Init looks for the library file and
        /// its signature file here.
        /// </summary>
        private string dllLibraryPath;

        /// <summary>
        /// Held in a static field so the delegate object stays referenced after the constructor
        /// returns, while the native library may still call it.
        /// </summary>
        private static Library.KeysNewPasswordCallbackFun keysNewPasswordCallbackFun;

        private static Library.KeysPasswordCallbackFun keysPasswordCallbackFun;

        /// <summary>
        /// Read by KeysNewPasswordCallbackFun during key generation; GenerateKeyPair fills it with
        /// a copy of the context password and disposes it afterwards.
        /// </summary>
        private GARDELIX.Passwords.MaskedBuffer newPassword = null;

        /// <summary>
        /// Read by KeysPasswordCallbackFun; MakeCertificateRequest and StoreCertificate replace it
        /// with a copy of the context password before the native call that opens the key.
        /// </summary>
        private GARDELIX.Passwords.MaskedBuffer currentPassword = null;

        /// <summary>
        /// Key-store files that PersistPSE moves one by one, or copies as a whole through PSE_Copy.
        /// </summary>
        private static readonly string[] strFileNames = new string[] {
            "rand.opq", "kek.opq", "masks.db3", "mk.db3"
        };

        /// <summary>
        /// Key, certificate and request files that PersistPSE moves or copies individually next to
        /// the key-store files.
        /// </summary>
        private static readonly string[] strOtherFiles = new string[] {
            "keyn.der", "key.der", "cert.pem", "req.pem"
        };

        /// <summary>
        /// Key written by GenerateKeyPair; it stays under this name until StoreCertificate confirms
        /// a matching certificate.
        /// </summary>
        private const string strNewKeyFilename = "keyn.der";

        /// <summary>
        /// Key used for signing and password checks once a certificate has been stored.
        /// </summary>
        private const string strOldKeyFilename = "key.der";

        private const string strCertificateFilename = "cert.pem";

        private const string strCertificateRequestFilename = "req.pem";

        /// <summary>
        /// Maps a key-parameter OID to the parameter-set name passed to SetNewKeysAlgorithm for the
        /// 256-bit algorithm.
        /// </summary>
        private static readonly Dictionary<string, string> gost256Params = new Dictionary<string, string> {
            { "1.2.643.2.2.35.1", "GOST3410-2012-256-A-ParamSet" },
            { "1.2.643.2.2.36.0", "GOST3410-2012-256-XchA-ParamSet" }
        };

        private static readonly Dictionary<string, string> gost512Params = new Dictionary<string, string> {
            {"1.2.643.7.1.2.1.2.1", "GOST3410-2012-512-A-ParamSet"},
            {"1.2.643.7.1.2.1.2.2", "GOST3410-2012-512-B-ParamSet"}
        };

        /// <summary>
        /// The outer key is the signature-algorithm OID, so a parameter OID is accepted only under
        /// its own algorithm.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> signatureAlgorithms = new Dictionary<string, Dictionary<string, string>>
        {
            {"1.2.643.7.1.1.3.2", gost256Params},
            {"1.2.643.7.1.1.3.3", gost512Params}
        };

        /// <summary>
        /// Bit values ORed together by PrepareCertificateFields; for example digitalSignature plus
        /// keyEncipherment gives 1 | 4 = 5.
        /// </summary>
        private static readonly Dictionary<BasicKeyUsages, int> keyUsages = new Dictionary<BasicKeyUsages, int> {
            { BasicKeyUsages.digitalSignature, 1 },
            { BasicKeyUsages.nonRepudiation, 2 },
            { BasicKeyUsages.keyEncipherment, 4 },
            { BasicKeyUsages.dataEncipherment, 8 },
            { BasicKeyUsages.keyAgreement, 16 },
            { BasicKeyUsages.keyCertSign, 32 },
            { BasicKeyUsages.cRLSign, 64 },
            { BasicKeyUsages.encipherOnly, 128 },
            { BasicKeyUsages.decipherOnly, 256 },
        };

        /// <summary>
        /// Native callback for the password that protects a newly generated key. The
        /// newPassOrAccess and reserved arguments are ignored, and newPassword must already be set
        /// when the library calls it.
        /// </summary>
        int KeysNewPasswordCallbackFun(IntPtr password, int maxLength, int newPassOrAccess,
            IntPtr reserved)
        {
            // печатает в буфер пароль на закрытие контейнера
            // и возвращает длину пароля
            newPassword.CopyTo(password, maxLength);
            return newPassword.Length();
        }

        /// <summary>
        /// Native callback for the password that opens an existing key; currentPassword must
        /// already hold a copy of the context password.
        /// </summary>
        int KeysPasswordCallbackFun(IntPtr password, int maxLength, int newPassOrAccess,
            IntPtr reserved)
        {
            // печатает в буфер пароль на открытие контейнера
            // и возвращает длину пароля
            currentPassword.CopyTo(password, maxLength);
            return currentPassword.Length();
        }

        public CryptoProviderInfo Info { get; }

        /// <summary>
        /// Builds the provider description and the wrapper, and binds both callback delegates to
        /// this instance.
        /// </summary>
        public MessagePro()
        {
            Info = new CryptoProviderInfo() {
                Hardware = false,
                SlotCount = 1,
                Type = CryptoProviderType.MessagePro5,
                Name = "Message-PRO"
            };
            dll = new Library();
            // Captured only here, so a later change of the working directory does not affect where
            // Init looks.
            dllLibraryPath = Directory.GetCurrentDirectory();
            keysNewPasswordCallbackFun = new Library.KeysNewPasswordCallbackFun(KeysNewPasswordCallbackFun);
            keysPasswordCallbackFun = new Library.KeysPasswordCallbackFun(KeysPasswordCallbackFun);
        }

        public void Done()
        {

        }

        /// <summary>
        /// Returns null when the algorithm OID is unknown or the parameter OID does not belong to
        /// it. Example: "1.2.643.7.1.1.3.2" with "1.2.643.7.1.2.1.2.1" finds the 256-bit table but
        /// not that key, so null comes back and GenerateKeyPair throws.
        /// </summary>
        private string getKeyParametersId(string sigAlgId, string keyParamId)
        {
            string strKeyParameterId = null;
            Dictionary<string, string> keyParameters;
            if (signatureAlgorithms.TryGetValue(sigAlgId, out keyParameters))
            {
                keyParameters.TryGetValue(keyParamId, out strKeyParameterId);
            }
            return strKeyParameterId;
        }

        /// <summary>
        /// Resolves a container's directory. An empty, null or "." location puts it under the
        /// application path; a bare drive such as "E:" becomes "E:\gardelix\containers\&lt;Id&gt;";
        /// any other location, such as "E:\keys", is used as-is.
        /// </summary>
        private string location2path(CryptoContainer container)
        {
            string path = container.Location;
            string appPath = Shared.GetAppPath();
            if (path == null || path.Length == 0 || path == ".")
            {
                path = Path.Combine(appPath, "gardelix", "containers", container.Id);
            }
            else
            {
                // дописать к пути имя диска и папку для контейнера, если корень диска не указан
                if (Regex.IsMatch(path, @"^[A-z]:$"))
                {
                    path = Path.Combine(path, "gardelix", "containers", container.Id);
                }
            }
            return path;
        }

        /// <summary>
        /// For a missing directory the key store and key are built in a temporary directory and
        /// moved into place only after everything succeeded. For an existing directory the key is
        /// generated in place inside the existing key store.
        /// </summary>
        public void GenerateKeyPair(CryptoContext context)
        {
            try
            {
                dll.PKCS7Init(null);
                string strPSEPath = location2path(context.Container);
                bool newContainer = false;
                string strTempPSEPath;
                if (! Directory.Exists(strPSEPath))
                {
                    // создать ключи во временном каталоге, переместить готовый контейнер в PSEPath
                    newContainer = true;
                    strTempPSEPath = CreateTempDir();
                } else
                {
                    // создать ключи в указанном каталоге
                    strTempPSEPath = strPSEPath;
                }
                try
                {
                    if (newContainer)
                        dll.PSE_Generation(strTempPSEPath, 0, null, 0);
                    string strAlgorithmParamsId = getKeyParametersId(context.CertificateRequestData.SignatureAlgorithmId,
                        context.CertificateRequestData.KeyParametersId);
                    if (strAlgorithmParamsId == null)
                        throw new CryptoProviderException("Недопустимая комбинация параметров алгоритма ключа");
                    dll.SetNewKeysAlgorithm(strAlgorithmParamsId);
                    // The password must be copied before the callback is registered and
                    // NewKeysGenerationEx runs, because the callback reads newPassword during
                    // generation.
                    newPassword?.Dispose();
                    newPassword = context.Password.Copy();
                    dll.SetKeysNewPasswordCallbackFun(keysNewPasswordCallbackFun);
                    dll.NewKeysGenerationEx(strTempPSEPath, null, Path.Combine(strTempPSEPath, strNewKeyFilename), "", null);
                    // LoadPSE later compares this file with the container's serial, so without it
                    // every later operation reports the container as absent.
                    File.WriteAllText(Path.Combine(strTempPSEPath, "serial"), context.Container.Serial);
                    if (newContainer)
                        PersistPSE(context, strTempPSEPath);
                } finally
                {
                    // Runs even when generation throws, so the copied password does not stay alive
                    // past this call.
                    newPassword?.Dispose(); // не держим пароль всю сессию
                }
            } finally
            {
                dll.PKCS7Final();
            }
        }

        /// <summary>
        /// Initializes the library once without a key store, then verifies the library file against
        /// its signature file in dllLibraryPath; failed verification aborts with an exception.
        /// </summary>
        public void Init()
        {
            dll.ClearBuffer("F752AA41");
            dll.PKCS7Init(null);
            dll.PKCS7Final();
            if (!dll.VerifyDevelopersSign(Path.Combine(dllLibraryPath, "mespro.dll"), Path.Combine(dllLibraryPath, "mespro.sig")))
                throw new CryptoProviderException("Цифровая подпись СКЗИ Message-PRO не подтверждена");
            Shared.Log("MessagePro init ok");
        }

        /// <summary>
        /// Fills the request settings on the shared wrapper. The distinguished name and extensions
        /// are reset first, so values from an earlier request on the same wrapper do not carry
        /// over.
        /// </summary>
        private void PrepareCertificateFields(CsrData csrData)
        {
            dll.SetInputCodePage(1);
            dll.SetOutputCodePage(1);
            dll.SetCertificateRequestFlags(0x8);
            dll.ResetDistinguishedName();
            dll.ResetExtensions();
            foreach (KeyValuePair<string, string> attr in csrData.DistinguishedName)
            {
                dll.SetDistinguishedNameAttribute(attr.Key, attr.Value);
            }
            // Usages absent from keyUsages are skipped, and an empty list yields 0.
            int iKeyUsage = 0;
            foreach (BasicKeyUsages usage in csrData.BasicKeyUsage.usages)
            {
                int iKeyUsageBit;
                if (keyUsages.TryGetValue(usage, out iKeyUsageBit))
                {
                    iKeyUsage |= iKeyUsageBit;
                }
            }
            dll.SetKeyUsage(iKeyUsage, (csrData.BasicKeyUsage.critical) ? 1 : 0);
            // Every extended usage takes the single criticality flag of its group; certificate
            // policies follow the same rule.
            foreach (string extKeyUsageOid in csrData.ExtendedKeyUsage.usages)
            {
                dll.AddExtendedKeyUsage(extKeyUsageOid, (csrData.ExtendedKeyUsage.critical) ? 1 : 0);
            }
            foreach (string policyOid in csrData.CertificatePolicies.policies)
            {
                dll.AddCertificatePolicy(policyOid, (csrData.CertificatePolicies.critical) ? 1 : 0);
            }
            dll.SetBasicConstraints((csrData.BasicConstraints.ca) ? 1 : 0,
                (csrData.BasicConstraints.critical) ? 1 : 0);
            dll.SetSubjectSignTool();
        }

        /// <summary>
        /// Drops any bytes before the first "-----BEGIN" and decodes the rest as PEM into DER.
        /// Example: a 300-byte file with the marker at offset 120 leaves 180 bytes for decoding.
        /// </summary>
        private byte[] GetDEREncodedCSR(string strPSEPath)
        {
            byte[] requestBytes = File.ReadAllBytes(Path.Combine(strPSEPath, strCertificateRequestFilename));
            byte[] startMarker = System.Text.Encoding.ASCII.GetBytes("-----BEGIN");
            int index = KPMatch.indexOf(requestBytes, startMarker);
            byte[] sub = new byte[requestBytes.Length - index];
            Array.Copy(requestBytes, index, sub, 0, requestBytes.Length - index);
            return Utils.pem2der(System.Text.Encoding.ASCII.GetString(sub), "CERTIFICATE REQUEST");
        }

        /// <summary>
        /// The request is written to req.pem inside the container and read back as DER; the file
        /// stays there until StoreCertificate deletes it.
        /// </summary>
        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            byte[] DEREncodedCSR = null;
            string strPSEPath = LoadPSE(context);
            try {
                dll.PKCS7Init(strPSEPath);
                PrepareCertificateFields(context.CertificateRequestData);
                if (currentPassword != null) currentPassword.Dispose();
                currentPassword = context.Password.Copy();
                // Registered after currentPassword is set, because MakePSECertificateRequest opens
                // keyn.der through this callback.
                dll.SetKeysPasswordCallbackFun(keysPasswordCallbackFun);
                string strCSRPath = Path.Combine(strPSEPath, strCertificateRequestFilename);
                dll.MakePSECertificateRequest(strCSRPath, strPSEPath, Path.Combine(strPSEPath, strNewKeyFilename),
                    null, null);
                DEREncodedCSR = GetDEREncodedCSR(strPSEPath);
            } finally
            {
                dll.PKCS7Final();
            }
            return DEREncodedCSR;
        }

        /// <summary>
        /// Opens key.der with the password, loads CA certificates and CRLs into the library, adds
        /// the signer from cert.pem, and signs with the certificate and signing time included.
        /// </summary>
        public byte[] SignData(CryptoContext context, byte[] data)
        {
            byte[] signature = null;
            string strPSEPath = LoadPSE(context);
            try
            {
                dll.PKCS7Init(strPSEPath);
                dll.AddPSEPrivateKeyEx(strPSEPath, null, Path.Combine(strPSEPath, strOldKeyFilename), context.Password);
                IntPtr ctxPtr = IntPtr.Zero;
                try
                {
                    ctxPtr = dll.GetSignCTX();
                    // The first call on a context reads CA data from the registry and caches it on
                    // the context; later calls feed the cached lists. The CRL list is created
                    // together with the CA list, so the else branch relies on both being set.
                    if (context.lstCACertificates == null)
                    {
                        context.lstCACertificates = new List<byte[]>();
                        context.lstCRLs = new List<byte[]>();
                        RegistryKey registryCAValues = Utils.GetCARegistryKey();
                        foreach (string strName in registryCAValues.GetValueNames())
                        {
                            // A registry value is treated as a certificate when its name ends in
                            // ".pem" and as a CRL when it ends in ".crl"; other values are
                            // skipped.
                            if (strName.EndsWith(".pem"))
                            {
                                byte[] bCertificate = registryCAValues.GetValue(strName) as byte[];
                                dll.AddCAFromBuffer(bCertificate);
                                context.lstCACertificates.Add(bCertificate);
                            }
                            if (strName.EndsWith(".crl"))
                            {
                                byte[] bCRL = registryCAValues.GetValue(strName) as byte[];
                                dll.AddCRLFromBuffer(bCRL);
                                context.lstCRLs.Add(bCRL);
                            }
                        }
                        registryCAValues.Close();
                    } else
                    {
                        foreach (byte[] bCertificate in context.lstCACertificates)
                            dll.AddCAFromBuffer(bCertificate);
                        foreach (byte[] bCRL in context.lstCRLs)
                            dll.AddCRLFromBuffer(bCRL);
                    }
                    dll.AddSignerByFile(ctxPtr, Path.Combine(strPSEPath, strCertificateFilename));
                    dll.InsertCertificateToSign(true);
                    dll.InsertSigningTimeToSign(true);
                    signature = dll.SignBufferEx(ctxPtr, data, true);
                } finally
                {
                    // In a finally block, so the signing context is released even when signing
                    // fails.
                    dll.FreeSignCTX(ctxPtr);
                }
            } finally
            {
                dll.PKCS7Final();
            }
            return signature;
        }

        /// <summary>
        /// Returns true only if the key opens with the given password; newKey picks keyn.der before
        /// a certificate is stored, key.der after. LoadPSE runs outside the try, so a missing or
        /// wrong container throws instead of returning false.
        /// </summary>
        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            bool bPasswordCorrect = false;
            string strPSEPath = LoadPSE(context);
            try
            {
                dll.PKCS7Init(strPSEPath);
                string strOpenedKeyFile = newKey ? strNewKeyFilename : strOldKeyFilename;
                dll.AddPSEPrivateKeyEx(strPSEPath, null, Path.Combine(strPSEPath, strOpenedKeyFile), context.Password);
                bPasswordCorrect = true;
            } catch
            {
                // пароль неверен
            } finally
            {
                dll.PKCS7Final();
            }
            return bPasswordCorrect;

        }

        /// <summary>
        /// Only key.der is re-protected; a pending keyn.der keeps its old password.
        /// </summary>
        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            string strPSEPath = LoadPSE(context);
            try
            {
                dll.PKCS7Init(strPSEPath);
                dll.ChangePrivateKeyPasswordEx(strPSEPath, null, Path.Combine(strPSEPath, strOldKeyFilename),
                    context.Password, context.NewPassword);
            } finally
            {
                dll.PKCS7Final();
            }
        }

        /// <summary>
        /// Writes the certificate, checks it against keyn.der, and on success deletes req.pem,
        /// replaces key.der with keyn.der, and records the certificate on the container.
        /// </summary>
        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            string strPSEPath = LoadPSE(context);
            try
            {
                dll.PKCS7Init(strPSEPath);
                string strCertificatePath = Path.Combine(strPSEPath, strCertificateFilename);
                // Kept so a mismatching certificate can be rolled back to the previous file.
                string strOldCertificate = File.Exists(strCertificatePath) ? File.ReadAllText(strCertificatePath) : null;
                // The DER certificate is stored as PEM with 64-character lines.
                File.WriteAllText(strCertificatePath, Utils.der2pem(certificate, "CERTIFICATE", 64));
                currentPassword?.Dispose();
                currentPassword = context.Password.Copy();
                dll.SetKeysPasswordCallbackFun(keysPasswordCallbackFun);
                // The certificate is written first because the match check reads it from disk; on
                // a mismatch the earlier certificate, if any, is put back.
                if (!dll.CertAndPSEPrivateKeyMatch(strCertificatePath, strPSEPath, Path.Combine(strPSEPath, strNewKeyFilename)))
                {
                    if (strOldCertificate != null)
                        File.WriteAllText(strCertificatePath, strOldCertificate);
                    else
                        File.Delete(strCertificatePath);
                    throw new CryptoProviderException("Сертификат и закрытый ключ не подходят друг к другу");
                }
                // A failed delete of the request file is ignored.
                try {
                    File.Delete(Path.Combine(strPSEPath, strCertificateRequestFilename));
                } catch { }
                // Both steps share one try, so a failure in either is swallowed and the container
                // record is still updated below.
                try {
                    File.Delete(Path.Combine(strPSEPath, strOldKeyFilename));
                    File.Move(Path.Combine(strPSEPath, strNewKeyFilename), Path.Combine(strPSEPath, strOldKeyFilename));
                } catch { }
                context.Container.Request = null;
                context.Container.Certificate = certificate;
                context.Container.Persist();
            }
            finally
            {
                dll.PKCS7Final();
            }
        }

        /// <summary>
        /// Creates a directory with a random name under the system temp path and returns its path.
        /// </summary>
        private string CreateTempDir()
        {
            string strTempDirParent = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(strTempDirParent);            
            return strTempDirParent;
        }

        /// <summary>
        /// Transfers a container from psePath to the directory location2path gives for the
        /// container. Move mode transfers files and deletes the source directory; copy mode keeps
        /// the source and uses PSE_Copy for the key store.
        /// </summary>
        private void PersistPSE(CryptoContext context, string psePath, bool bCopyPSE = false)
        {
            if (psePath == null || !Directory.Exists(psePath))
                throw new Exception("Каталог ключевого контейнера не задан или не доступен");
            string strPSEPath = location2path(context.Container);
            // An exact string match means the files are already in place.
            if (psePath.Equals(strPSEPath)) return;
            Directory.CreateDirectory(strPSEPath);
            if (!Directory.Exists(strPSEPath))
                throw new Exception("Каталог ключевого контейнера не доступен");
            if (bCopyPSE)
            {
                dll.PSE_Copy(psePath, null, strPSEPath, 0);
            } else
            {
                // A target file without a source counterpart is deleted, so stale files from an
                // earlier container do not mix with the new ones.
                foreach (string strFileName in strFileNames)
                {
                    string strOldFilePath = Path.Combine(psePath, strFileName);
                    string strNewFilePath = Path.Combine(strPSEPath, strFileName);
                    if (File.Exists(strOldFilePath))
                        File.Move(strOldFilePath, strNewFilePath);
                    else if (File.Exists(strNewFilePath))
                        File.Delete(strNewFilePath);
                }
            }
            foreach (string strFileName in strOtherFiles)
            {
                string strOldFilePath = Path.Combine(psePath, strFileName);
                string strNewFilePath = Path.Combine(strPSEPath, strFileName);
                if (File.Exists(strOldFilePath))
                {
                    if (bCopyPSE)
                        File.Copy(strOldFilePath, strNewFilePath);
                    else
                        File.Move(strOldFilePath, strNewFilePath);
                } else if (File.Exists(strNewFilePath))
                    File.Delete(strNewFilePath);
            }
            // Rewritten so the target always carries the current serial, even when no "serial"
            // file was in the source.
            File.WriteAllText(Path.Combine(strPSEPath, "serial"), context.Container.Serial);
            if (!bCopyPSE) Directory.Delete(psePath, true);
        }

        /// <summary>
        /// Returns the container directory only when its "serial" file matches the expected serial.
        /// A missing file, a read error or a mismatch (expected "A1", file "A2") all end in the
        /// same "not connected" exception.
        /// </summary>
        private string LoadPSE(CryptoContext context)
        {
            string psePath = location2path(context.Container);
            try
            {
                string text = File.ReadAllText(Path.Combine(psePath, "serial"));
                if (context.Container.Serial != text)
                    throw new Exception(); // серийный номер в контейнере не соответствует ожидаемому
                return psePath;
            } catch
            {
                throw new CryptoProviderException("Ключевой носитель с серийным номером " + context.Container.Serial + 
                    " не подключен к ПК");
            }
        }

        /// <summary>
        /// Imports a container from a "disk:&lt;path&gt;" location; an empty path means the
        /// directory of the configuration file. Files are copied to the local container directory
        /// and the container is registered.
        /// </summary>
        public bool ImportExistingKey(KeyConfig config)
        {
            if (! config.KeyLocation.StartsWith("disk:"))
                throw new CryptoProviderException("У выбранного ключа неподдерживаемый способ хранения");
            string psePath;
            try
            {
                string location = config.KeyLocation.Substring(5);
                psePath = location.Length == 0 ? Path.GetDirectoryName(config.ConfigFileName) : location; // файл конфигурации - в каталоге контейнера
                int iKeySlot;
                // A failed parse leaves iKeySlot at 0; the serial, not the slot, identifies the
                // container here.
                int.TryParse(config.KeySlot, out iKeySlot); // для Messsage-PRO не используется, важен серийный номер
                CryptoContainer container = new CryptoContainer(CryptoProviderType.MessagePro5, config.KeySerial, iKeySlot);
                container.UserId = config.UserId;
                container.UserName = config.UserName;
                CryptoContext context = new CryptoContext(container);
                // The drive is found by prefix match of the location against each drive's root
                // name.
                DriveInfo removableDrive = Array.Find(DriveInfo.GetDrives(),
                    info => location.StartsWith(info.Name));
                bool bRemovable = false;
                // A location on a removable drive, or on no known drive, waits up to 30 minutes
                // for the media. The container then keeps only the drive part, for example
                // "F:\old\key" becomes "F:", so location2path places the copy under
                // "F:\gardelix\containers\<Id>".
                if (location.Length > 0 && (removableDrive == null || removableDrive.DriveType == DriveType.Removable))
                {
                    bRemovable = true;
                    container.Location = location;
                    KeyInstance instance = new KeyInstance(container);
                    if (! GARDELIX.Forms.UI.MediaPresent(instance, DateTime.Now.AddMinutes(30)))
                        throw new GARDELIXException("Ключевой носитель не подключен к компьютеру", null);
                    container.Location = location.Substring(0, 2); // новый ключ переносим в каталог конфигурации контейнеров
                }
                dll.PKCS7Init(psePath);
                // Copy mode leaves the source intact, so the old files remain until the user
                // chooses to delete them below.
                PersistPSE(context, psePath, true);

                config.KeyLocation = container.Location;
                // A missing certificate or request file is allowed; the container field then stays
                // unset.
                try {
                    string strCert = File.ReadAllText(Path.Combine(psePath, strCertificateFilename));
                    container.Certificate = Utils.pem2der(strCert, "CERTIFICATE");
                } catch { }
                try {
                    string strReq = File.ReadAllText(Path.Combine(psePath, strCertificateRequestFilename));
                    container.Request = Utils.pem2der(strReq, "CERTIFICATE REQUEST");
                } catch { }
                container.PersistConfig(config);
                Data.CryptoRegistry.AddCryptoContainer(container);
                if (bRemovable)
                {
                    DialogResult answer = MessageBox.Show("Удалить старый ключ?", "Импорт ключа ЭП",
                        MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.DefaultDesktopOnly);
                    // The old folder is kept when the imported copy lies inside it.
                    if (answer == DialogResult.Yes && !Path.GetFullPath(location2path(container)).StartsWith(Path.GetFullPath(location), StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.Delete(location, true);
                    }
                }
                return true;
            } catch (Exception e) when (!(e is GARDELIXException))
            {
                throw new GARDELIXException("Не удалось импортировать ключ", "IMPORT_FAILED");
            } finally
            {
                dll.PKCS7Final();
            }
        }

        /// <summary>
        /// True exactly when LoadPSE finds the directory and its serial file matches.
        /// </summary>
        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            try
            {
                LoadPSE(context);
                return true;
            } catch
            {
                return false;
            }
        }

        /// <summary>
        /// The serial check runs first, so only a directory whose serial matches is removed.
        /// </summary>
        public void DeleteKey(CryptoContext context)
        {
            string strPSEPath = LoadPSE(context);
            Directory.Delete(strPSEPath, true);
        }

        /// <summary>
        /// Returns a fixed 10 without inspecting the container.
        /// </summary>
        public int GetRemainingPasswordAttempts(CryptoContext context)
        {
            return 10;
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

        public void ChangeSlot(CryptoContext context)
        {
            throw new NotImplementedException();
        }
    }
}
