/*
 * Drives one hardware token through a PKCS#11 library that each instance loads, over at most one
 * read-write session on a slot chosen by serial. It creates, finds, renames and destroys keys,
 * certificates and one data object, matching them by CKA_ID or label. Subclasses supply slot
 * lookup, CSR building, extra certificate attributes and signing. The base class caches the object
 * handles together with the ID each was loaded for, so a repeated load for the same ID skips the
 * token search. Most operations first call ValidateSession, which reopens the session on the last
 * slot when the token reports an invalid session handle, then logs in again with the PIN kept from
 * the last successful Login. Usual order: OpenSession, Login, then GenerateKeyPair or the Load
 * methods, and only then CreateCSR, Pkcs7Sign or StoreCertificate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Pkcs11 = Net.Pkcs11Interop.HighLevelAPI.IPkcs11Library;
using Slot = Net.Pkcs11Interop.HighLevelAPI.ISlot;
using Session = Net.Pkcs11Interop.HighLevelAPI.ISession;
using ObjectHandle = Net.Pkcs11Interop.HighLevelAPI.IObjectHandle;
using ObjectAttribute = Net.Pkcs11Interop.HighLevelAPI.IObjectAttribute;
using Mechanism = Net.Pkcs11Interop.HighLevelAPI.IMechanism;

using GARDELIX.CryptoProviders.Common;
using GARDELIX.Passwords;

namespace GARDELIX.CryptoProviders.PKCS11Tokens
{
    /// <summary>
    /// An instance holds at most one session, and its cached handles belong to that session only.
    /// The IDs used for signing and storing follow the pattern slot[n][active] and slot[n][new],
    /// where n is the container's slot number.
    /// </summary>
    public abstract class PKCS11Token
    {
        /// <summary>
        /// This factory set is shared by all instances through a static field. It is used both to
        /// load the library and to build every attribute template in this class.
        /// </summary>
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        /// <summary>
        /// The library is loaded in the constructor and released only by Dispose. Closing a session
        /// does not unload it.
        /// </summary>
        protected Pkcs11 pkcs11 = null;
        protected Session session = null;
        /// <summary>
        /// These handles are valid only inside the session that produced them. CloseSession clears
        /// them, and so do the failure paths of ValidateSession.
        /// </summary>
        protected ObjectHandle hPublicKey = null;
        protected ObjectHandle hPrivateKey = null;
        protected ObjectHandle hCertificate = null;

        /// <summary>
        /// Each ID records which CKA_ID the matching handle was loaded for. A Load call returns
        /// early only when the handle is non-null and its ID equals the requested one. A stale ID
        /// left beside a null handle therefore causes a new search, not a false hit.
        /// </summary>
        private string strCertificateId = null;
        private string strPrivateKeyId = null;
        private string strPublicKeyId = null;
        /// <summary>
        /// This value is read here only inside the error messages of LoadPrivateKey and
        /// LoadPublicKey.
        /// </summary>
        internal string strDriverVersion;

        /// <summary>
        /// Must return null when no slot matches: GetExtendedInfo and OpenSession branch on that
        /// null.
        /// </summary>
        abstract internal Slot FindSlot(string Serial);
        /// <summary>
        /// Called only from CreateCSR, after it has checked that the session and both key handles
        /// are non-null. Implementations can therefore use hPrivateKey and hPublicKey directly.
        /// </summary>
        abstract internal byte[] makeCSR(Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts);
        /// <summary>
        /// The returned list is appended to the base certificate template in SaveCertificateDER. It
        /// must not be null, because List.AddRange throws on a null argument.
        /// </summary>
        abstract internal List<ObjectAttribute> GetAdditionalAttributes(byte[] bCertificate);
        /// <summary>
        /// Pkcs7Sign calls this only after it has loaded hCertificate and hPrivateKey for the
        /// slot's active ID.
        /// </summary>
        abstract internal byte[] makeSignature(byte[] data, uint flags);

        /// <summary>
        /// The slot of the last successful OpenSession. CloseSession does not clear it, so
        /// ValidateSession can open a new session on the same slot later.
        /// </summary>
        private Slot slot = null;
        /// <summary>
        /// Holds a copy of the PIN from the last successful Login, or the new PIN after ChangePIN.
        /// Neither Logout nor CloseSession clears it, so any later reopen in ValidateSession logs
        /// in again automatically.
        /// </summary>
        MaskedBuffer mbPin = null;
        /// <summary>
        /// Has the form serial:sessionId and appears in log and error messages. After a close it is
        /// replaced by fixed text.
        /// </summary>
        private string id = null;
        public bool HasSession { get { return session != null; } }
        public string SessionId { get { return id; } }
        /// <summary>
        /// Reflects only this object's view of the login. It is set true by Login or by the
        /// re-login in ValidateSession, and false on close, logout or a failed login.
        /// </summary>
        public bool LoggedIn { get; private set; }
        public int Version { get; protected set; }
        public string Model { get; protected set; }

        internal PKCS11Token(string LibraryName)
        {
            // The library is loaded as single-threaded, so it is initialized without OS locking.
            // Calls on one instance should not overlap across threads.
            pkcs11 = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, LibraryName, AppType.SingleThreaded);
        }

        public void OpenSession(string Serial)
        {
            // Any previous session is closed first, so its handles and login state are not carried
            // into the new session.
            if (session != null)
                CloseSession();
            Slot foundSlot = FindSlot(Serial);
            // When FindSlot returns null, session and slot keep their prior values. Straight after
            // the close above, both are null.
            if (foundSlot != null)
            {
                session = foundSlot.OpenSession(SessionType.ReadWrite);
                slot = foundSlot;
            }
            // Uses the serial exactly as the caller passed it, for example "abc123:5".
            // ValidateSession instead builds the id from the token's upper-cased serial, giving
            // "ABC123:5".
            id = string.Format("{0}:{1}", Serial, session.SessionId);
            Shared.Log("открыта pkcs11 сессия " + id);
        }

        public TokenInfoExtended GetExtendedInfo(string Serial)
        {
            // Needs no open session: the slot is looked up again on each call, and null is
            // returned when the serial matches no slot.
            Slot foundSlot = FindSlot(Serial);
            if (foundSlot == null)
                return null;
            return foundSlot.GetTokenInfoExtended();
        }

        /// <summary>
        /// Handles are cleared before dispose because they are meaningless outside this session,
        /// and so is the login. Dispose errors are swallowed so session always ends up null.
        /// </summary>
        public void CloseSession()
        {
            if (session != null)
            {
                Shared.Log("pkcs11 сессия " + id + " закрывается");
                // The id is replaced before the dispose, so any log line written after this point
                // shows the session as closed.
                id = "id - закрытая сессия";
                hCertificate = null;
                hPrivateKey = null;
                hPublicKey = null;
                LoggedIn = false;
                try
                {
                    session.Dispose();
                }
                catch { }
                finally
                {
                    session = null;
                }
            }
        }

        /// <summary>
        /// A PIN as the token takes it: Latin-1 bytes, so each byte of the buffer reaches the token
        /// as it is.
        /// </summary>
        private static byte[] PinBytes(MaskedBuffer pin) => Encoding.GetEncoding("iso-8859-1").GetBytes(pin.CopyText());

        /// <summary>
        /// A copy of the PIN is kept only after a successful login so ValidateSession can log in
        /// again after a reopen.
        /// </summary>
        public bool Login(MaskedBuffer pin)
        {
            // ValidateSession may just have reopened the session and logged in with the kept PIN.
            // In that case LoggedIn is already true, and the early return below succeeds without
            // using pin.
            if (!ValidateSession(false))
            {
                LoggedIn = false;
                return false;
            }
            // A second Login while logged in returns true and leaves the kept PIN unchanged.
            if (LoggedIn) return true;

            try
            {
                session.Login(CKU.CKU_USER, PinBytes(pin));
                Shared.Log("pkcs11 сессия " + id + " выполнен login");
                LoggedIn = true;
                if (mbPin != null)
                    mbPin.Dispose();
                // The old kept copy is disposed before being replaced, so only one PIN copy is
                // held at a time.
                mbPin = pin.Copy();
                return true;
            }
            catch (Pkcs11Exception e) when (e.RV == CKR.CKR_PIN_INCORRECT)
            {
                LoggedIn = false;
                return false;
            }
            catch (Exception e)
            {
                LoggedIn = false;
                throw e;
            }
        }

        public void Logout()
        {
            // Without a session this does nothing. Key handles and their IDs are cleared, but
            // hCertificate and strCertificateId are kept. SaveCertificateDER writes certificates
            // with CKA_PRIVATE false.
            if (session != null)
            {
                try
                {
                    session.Logout();
                    hPrivateKey = null;
                    hPublicKey = null;
                    strPrivateKeyId = null;
                    strPublicKeyId = null;
                    Shared.Log("pkcs11 сессия " + id + " выполнен logout");
                }
                catch { }
                // LoggedIn is reset even when the token's logout fails, because that exception is
                // swallowed above.
                LoggedIn = false;
            }
        }

        public void GenerateKeyPair(Mechanism mechanism, List<ObjectAttribute> publicKeyAttributes, List<ObjectAttribute> privateKeyAttributes)
        {
            if (!ValidateSession(false)) return;
            // The new pair's handles replace the cached ones. With no session this returns without
            // doing anything and without reporting it.
            session.GenerateKeyPair(mechanism, publicKeyAttributes, privateKeyAttributes, out hPublicKey, out hPrivateKey);
            // All cached IDs are cleared, so a later Load call for any ID searches the token
            // instead of returning the new pair's handles. The certificate handle is dropped along
            // with them.
            strPrivateKeyId = null;
            strPublicKeyId = null;
            strCertificateId = null;
            hCertificate = null;
        }

        public byte[] CreateCSR(Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts)
        {
            // Needs key handles from GenerateKeyPair or the Load methods, and returns null without
            // them. The session is not probed here, only checked for null.
            if (session == null || hPrivateKey == null || hPublicKey == null)
                return null;
            return makeCSR(dn, attrs, exts);
        }

        /// <summary>
        /// Returns true when the session answers a GetSessionInfo probe, or when it has been
        /// reopened after an invalid-handle error. The log flag only controls extra logging. On
        /// every false path the handles are cleared but their IDs are not; the null handles alone
        /// force later Load calls to search again.
        /// </summary>
        internal bool ValidateSession(bool log=false)
        {
            if (session == null)
            {
                if (log)
                    Shared.Log("Проверка pkcs11 сессии: session==null");
                hCertificate = null;
                hPublicKey = null;
                hPrivateKey = null;
                return false;
            }

            try
            {
                // This probe is used only to detect whether the session handle still works. The
                // information it returns is discarded.
                session.GetSessionInfo();
                if (log)
                    Shared.Log("Проверка pkcs11 сессии: с сессией " + id + " все в порядке");
                return true;
            }
            catch (Pkcs11Exception pkcs11_e)
            {
                hCertificate = null;
                hPublicKey = null;
                hPrivateKey = null;
                if (log)
                    Shared.Log(String.Format("Проверка pkcs11 сессии: Pkcs11Exception: {0}", pkcs11_e));

                // The invalid-session case is recognised by the CKR name appearing in the
                // exception message text, not by its RV value.
                if (pkcs11_e.Message.Contains("CKR_SESSION_HANDLE_INVALID"))
                {
                    Shared.Log("Сессия больше не действительна, открываю ее заново");
                    LoggedIn = false;
                    // CloseSession clears handles and LoggedIn and disposes the dead session,
                    // swallowing any dispose error, before a new session is opened.
                    CloseSession();

                    if (slot == null)
                    {
                        Shared.Log("Ошибка - сессия ранее не была открыта");
                        return false;
                    }
                    Stopwatch sw = Stopwatch.StartNew();
                    // Failures while reopening, reading token info or logging in again are not
                    // caught by this handler. They reach the caller of ValidateSession as
                    // exceptions.
                    session = slot.OpenSession(SessionType.ReadWrite);
                    id = String.Format("{0}:{1}", slot.GetTokenInfo().SerialNumber.ToUpper(), session.SessionId);
                    sw.Stop();
                    Shared.Log(String.Format("Открыта pkcs11 сессия {0}, затрачено {1}мс", id, sw.ElapsedMilliseconds));
                    
                    // Without a kept PIN the reopened session is returned as valid but not logged
                    // in: true is returned while LoggedIn stays false.
                    if (mbPin != null)
                    {
                        sw.Restart();
                        session.Login(CKU.CKU_USER, PinBytes(mbPin));
                        sw.Stop();
                        Shared.Log(String.Format("Повторный логин выполнен за {0}мс", sw.ElapsedMilliseconds));
                        LoggedIn = true;
                    }
                    return true;
                }
                // Any other PKCS#11 error leaves the session in place and reports false.
                if (log)
                    Shared.Log(pkcs11_e);
                return false;
            }
            catch (Exception e)
            {
                // Non-PKCS#11 failures from the probe also give false, with handles cleared.
                if (log)
                    Shared.Log(String.Format("Проверка pkcs11 сессии: exception: {0}", e));
                hCertificate = null;
                hPublicKey = null;
                hPrivateKey = null;
                return false;
            }            
        }

        /// <summary>
        /// Creates a persistent (CKA_TOKEN true), non-private X.509 certificate object whose CKA_ID
        /// is the given string, plus the subclass attributes. The list methods decode CKA_ID as
        /// UTF-8 to recover such IDs.
        /// </summary>
        internal bool SaveCertificateDER(string strKeyId, byte[] bCertificate)
        {
            if (!ValidateSession(false))
                return false;

            List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, strKeyId),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, bCertificate)
            };
            objectAttributes.AddRange(GetAdditionalAttributes(bCertificate));

            // The handle is cleared before the create, so after a failure no earlier certificate
            // handle remains. strCertificateId is not set on success, so the next LoadCertificate
            // searches the token.
            hCertificate = null;
            try
            {
                hCertificate = session.CreateObject(objectAttributes);
                return true;
            }
            catch(Exception e)
            {
                Shared.Log(e);
            }
            return false;
        }

        /// <summary>
        /// Pkcs7Sign passes validate false because it has just validated the session itself.
        /// </summary>
        public bool LoadPrivateKey(string strKeyId, bool validate=true)
        {
            if (validate)
            {
                if (!ValidateSession(true))
                {
                    Shared.Log("Ошибка проверки pkcs11 сессии");
                    return false;
                }
            }
            if (hPrivateKey != null && strPrivateKeyId == strKeyId)
            {
                Shared.Log(String.Format("Закрытый ключ {0} загружен ранее: {1}", strKeyId, hPrivateKey.ObjectId));
                return true;
            }

            List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, strKeyId)
            };
            
            // The old handle is dropped before searching, so a failed search leaves hPrivateKey
            // null rather than pointing at the previous key.
            hPrivateKey = null;

            try
            {
                session.FindObjectsInit(objectAttributes);
                // Exactly one match is required. Zero keys, or two or more keys with the same ID,
                // throw inside the try; the error is logged and false returned. Only the first 10
                // matches are fetched, which is enough to detect a duplicate.
                List<ObjectHandle> objectHandles = session.FindObjects(10);
                session.FindObjectsFinal();
                if (objectHandles.Count != 1)
                {
                    throw new Exception(String.Format("При попытке загрузить закрытый ключ {0} найдено ключей: {1}, сессия: {2}, версия драйвера {3}", strKeyId, objectHandles.Count, id, strDriverVersion));
                }
                hPrivateKey = objectHandles[0];
                strPrivateKeyId = strKeyId;
                Shared.Log(String.Format("Закрытый ключ {0} загружен: {1}", strKeyId, hPrivateKey.ObjectId));
                return true;
            }
            catch (Exception e)
            {
                Shared.Log(e);
                return false;
            }
        }

        /// <summary>
        /// Ends the search that a failed destroy leaves open, so that later searches work.
        /// </summary>
        private void CloseSearch()
        {
            try { session.FindObjectsFinal(); } catch { }
        }

        public bool DeletePrivateKey(string strKeyId)
        {
            // The cache is cleared before the search, so even a failed delete leaves no handle for
            // the removed ID.
            if (!ValidateSession())
                return false;

            List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, strKeyId)
            };
            hPrivateKey = null;
            strPrivateKeyId = null;

            try
            {
                session.FindObjectsInit(objectAttributes);                
                // Matches are fetched in batches of 10 and each one destroyed. Fetching stops when
                // a batch comes back empty, which with no matches happens on the first pass.
                while (true)
                {
                    List<ObjectHandle> objectHandles = session.FindObjects(10);
                    Shared.Log(String.Format("Найдено {0} объектов", objectHandles.Count));
                    if (objectHandles.Count == 0)
                    {
                        break;
                    }
                    foreach (var handle in objectHandles)
                    {
                        session.DestroyObject(handle);
                        Shared.Log("Удален закрытый ключ " + strKeyId);
                    }                   
                }
                // The search is finalized here only on success. The catch below ends it through
                // CloseSearch instead.
                session.FindObjectsFinal();
            }
            catch (Exception e)
            {
                Shared.Log(e);
                CloseSearch();
                return false;
            }
            // True also means that no object with this ID existed.
            return true;
        }

        public bool LoadPublicKey(string strKeyId)
        {
            // Unlike the other Load methods, this one checks only for a null session and does not
            // probe or reopen it.
            if (session == null) return false;
            if (hPublicKey != null && strPublicKeyId == strKeyId)
            {
                Shared.Log(String.Format("Открытый ключ {0} загружен ранее: {1}", strKeyId, hPublicKey.ObjectId));
                return true;
            }

            hPublicKey = null;
            List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, strKeyId)
            };

            try
            {
                session.FindObjectsInit(objectAttributes);
                List<ObjectHandle> objectHandles = session.FindObjects(10);
                session.FindObjectsFinal();
                if (objectHandles.Count != 1)
                {
                    throw new Exception(String.Format("При попытке загрузить открытый ключ {0} найдено ключей: {1}, сессия: {2}, версия драйвера {3}", strKeyId, objectHandles.Count, id, strDriverVersion));
                }
                hPublicKey = objectHandles[0];
                strPublicKeyId = strKeyId;
                Shared.Log(String.Format("Открытый ключ {0} загружен: {1}", strKeyId, hPublicKey.ObjectId));
                return true;
            }
            catch {
                // Failures here, including a wrong match count, return false without being logged.
                return false;
            }
        }

        public bool DeletePublicKey(string strKeyId)
        {
            // Same batch-destroy pattern as DeletePrivateKey, applied to public key objects.
            if (!ValidateSession())
                return false;

            List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, strKeyId)
            };
            hPublicKey = null;
            strPublicKeyId = null;

            try
            {
                session.FindObjectsInit(objectAttributes);
                while (true)
                {
                    List<ObjectHandle> objectHandles = session.FindObjects(10);
                    if (objectHandles.Count == 0)
                    {
                        break;
                    }
                    foreach (var handle in objectHandles)
                    {
                        session.DestroyObject(handle);
                        Shared.Log("Удален открытый ключ " + strKeyId);
                    }                    
                }
                session.FindObjectsFinal();
            }
            catch (Exception e)
            {
                Shared.Log(e);
                CloseSearch();
                return false;
            }
            return true;
        }

        public bool LoadCertificate(string strKeyId, bool validate=true)
        {
            if (validate)
            {
                // This validation does not log, unlike the one in LoadPrivateKey, which passes
                // true.
                if (!ValidateSession())
                {
                    Shared.Log("Ошибка проверки сессии");
                    return false;
                }
            }
            if (hCertificate != null && strCertificateId == strKeyId)
            {
                Shared.Log(String.Format("Сертификат {0} загружен ранее: {1}", strKeyId, hCertificate.ObjectId));
                return true;
            }

            List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, strKeyId)
            };

            // Cleared before the search so that a failure leaves hCertificate null, as in
            // LoadPrivateKey.
            hCertificate = null;

            try
            {
                session.FindObjectsInit(objectAttributes);
                List<ObjectHandle> objectHandles = session.FindObjects(10);
                session.FindObjectsFinal();                
                // Exactly one certificate must carry this ID; any other count is logged and gives
                // false.
                if (objectHandles.Count != 1)
                {
                    throw new Exception(String.Format("При попытке загрузить сертификат {0} найдено сертификатов: {1}, сессия: {2}", strKeyId, objectHandles.Count, id));
                }
                hCertificate = objectHandles[0];
                strCertificateId = strKeyId;
                Shared.Log(String.Format("Сертификат {0} загружен: {1}", strKeyId, hCertificate.ObjectId));
                return true;
            }
            catch (Exception e)
            {
                Shared.Log(e);
                return false;
            }
        }

        public bool DeleteCertificate(string strKeyId)
        {
            if (!ValidateSession())
                return false;

            List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, strKeyId)
            };

            // The cache is cleared first, matching the other Delete methods.
            hCertificate = null;
            strCertificateId = null;

            try
            {
                session.FindObjectsInit(objectAttributes);
                while (true)
                {
                    List<ObjectHandle> objectHandles = session.FindObjects(10);
                    if (objectHandles.Count == 0)
                    {
                        break;
                    }
                    foreach (var handle in objectHandles)
                    {
                        session.DestroyObject(handle);
                        Shared.Log("Удален сертификат " + strKeyId);
                    }
                }
                session.FindObjectsFinal();
            }
            catch (Exception e)
            {
                Shared.Log(e);
                CloseSearch();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only forgets handles and IDs; nothing on the token changes. The next Load call for any
        /// ID searches again.
        /// </summary>
        public void UnloadAll()
        {
            hCertificate = null;
            hPrivateKey = null;
            hPublicKey = null;

            strCertificateId = null;
            strPrivateKeyId = null;
            strPublicKeyId = null;
        }

        public bool DeleteAll(string strKeyId)
        {
            // All three deletions always run, even after an earlier one fails.
            bool bPrKey = DeletePrivateKey(strKeyId);
            bool bPublicKey = DeletePublicKey(strKeyId);
            DeleteCertificate(strKeyId);

            // The certificate deletion's result is not part of the return value. A missing key of
            // either kind still counts as success, because the Delete methods return true when
            // nothing matched.
            return bPrKey && bPublicKey;
        }

        public bool LoadAll(string strKeyId)
        {
            // All three loads run regardless of earlier failures, so whichever objects exist end
            // up loaded. Each load that validates may reopen the session.
            bool bPrKey = LoadPrivateKey(strKeyId);
            bool bPublicKey = LoadPublicKey(strKeyId);
            bool bCert = LoadCertificate(strKeyId);

            return bPrKey && bPublicKey && bCert;
        }

        /// <summary>
        /// Rewrites CKA_ID on whichever handles are currently loaded and skips the null ones. Each
        /// update is tried on its own, and failures are ignored.
        /// </summary>
        public void SetKeyId(string strKeyId)
        {
            if (!ValidateSession())
                return;
            List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, strKeyId)
            };

            // The cached strPrivateKeyId, strPublicKeyId and strCertificateId are not changed
            // here. They keep the ID each handle was loaded under.
            try
            {
                if (hPrivateKey != null)
                    session.SetAttributeValue(hPrivateKey, objectAttributes);
            }
            catch {}
            try
            {
                if (hPublicKey != null)
                    session.SetAttributeValue(hPublicKey, objectAttributes);
            }
            catch {}
            try
            {
                if (hCertificate != null)
                    session.SetAttributeValue(hCertificate, objectAttributes);
            }
            catch {}
        }

        public bool ChangePIN(MaskedBuffer oldPin, MaskedBuffer newPin)
        {
            if (!ValidateSession())
                return false;
            try
            {
                // Both PINs are encoded the same way as in Login. The token checks the old PIN.
                session.SetPin(PinBytes(oldPin), PinBytes(newPin));
                // A later reopen logs in again with the new PIN.
                if (mbPin != null)
                {
                    mbPin.Dispose();
                    mbPin = newPin.Copy();
                }
                return true;
            }
            catch {
                // Any failure, including a wrong old PIN, returns false and leaves the kept PIN
                // unchanged.
                return false;
            }
        }

        /// <summary>
        /// Returns null only when the session cannot be validated. A missing certificate or private
        /// key throws instead.
        /// </summary>
        public byte[] Pkcs7Sign(CryptoContext context, byte[] data, uint flags = 0)
        {
            if (!ValidateSession(true))
                return null;
            // For example, a container at slot 2 signs with the objects whose CKA_ID is
            // "slot[2][active]".
            string strKeyId = String.Format("slot[{0}][active]", context.Container.Slot);
            // Both loads skip validation because the session was validated just above. A cached
            // handle for the same ID is reused without a search.
            if (LoadCertificate(strKeyId, false))
            {
                if (LoadPrivateKey(strKeyId, false))
                {
                    return makeSignature(data, flags);
                }
                else
                {
                    throw new Exception("Не удалось загрузить закрытый ключ");
                }
            }
            else
            {
                throw new Exception("Не удалось загрузить сертификат");
            }
        }

        /// <summary>
        /// Replaces a slot's active objects with the ones under its new ID. The certificate is
        /// written under slot[n][new], everything under slot[n][active] is deleted, then the new
        /// keys and certificate are loaded and renamed to the active ID. The keys must already
        /// exist under slot[n][new], or SetKeyId cannot rename them. None of the step results are
        /// checked.
        /// </summary>
        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            SaveCertificateDER(String.Format("slot[{0}][new]", context.Container.Slot), certificate);
            string strKeyIdActive = String.Format("slot[{0}][active]", context.Container.Slot);
            string strKeyIdNew = String.Format("slot[{0}][new]", context.Container.Slot);
            DeleteAll(strKeyIdActive);
            LoadAll(strKeyIdNew);
            SetKeyId(strKeyIdActive);
            // The pending request is dropped and the certificate recorded before the container is
            // persisted.
            context.Container.Request = null;
            context.Container.Certificate = certificate;
            context.Container.Persist();
        }

        public void Dispose()
        {
            // Releases only the library. CloseSession is a separate call and is not made here.
            pkcs11.Dispose();
        }

        /// <summary>
        /// Finds the token data object with the fixed metadata label and destroys it if present.
        /// Throws when no valid session exists; an empty result deletes nothing.
        /// </summary>
        public void DeleteMetadata()
        {
            if (!ValidateSession(false))
                throw new Exception("Не открыта pkcs11 сессия");
            List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, "gardelix-metadata"),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
            };

            session.FindObjectsInit(objectAttributes);
            // At most one handle is requested, so a second object with the same label is not
            // fetched here.
            List<ObjectHandle> objectHandles = session.FindObjects(1);
            session.FindObjectsFinal();

            if (objectHandles.Count > 1)
                throw new Exception(String.Format("Количество объектов с метаданными: {0}", objectHandles.Count));

            if (objectHandles.Count == 1)
            {
                session.DestroyObject(objectHandles[0]);
            }
        }

        /// <summary>
        /// Replaces the metadata object: any existing match is destroyed, then a new persistent
        /// data object is created from the same template plus CKA_VALUE. Token errors are not
        /// caught and reach the caller.
        /// </summary>
        public void SaveMetadata(byte[] data)
        {
            if (!ValidateSession(false))
                throw new Exception("Не открыта pkcs11 сессия");
            List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, "gardelix-metadata"),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
            };

            session.FindObjectsInit(objectAttributes);
            List<ObjectHandle> objectHandles = session.FindObjects(1);
            session.FindObjectsFinal();

            if (objectHandles.Count > 1)
                throw new Exception(String.Format("Количество объектов с метаданными: {0}", objectHandles.Count));

            if (objectHandles.Count == 1)
            {
                session.DestroyObject(objectHandles[0]);
            }

            // The value is added only after the search, because a search template with CKA_VALUE
            // would match only objects holding exactly this data.
            objectAttributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, data));
            session.CreateObject(objectAttributes);
        }

        /// <summary>
        /// Returns null when there is no valid session, when no object matches, or on any error,
        /// which is logged. A null return does not tell these cases apart.
        /// </summary>
        public byte[] LoadMetadata()
        {
            try
            {
                if (!ValidateSession(false))
                    return null;
                List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>()
                {
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA),
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, "gardelix-metadata"),
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                };

                session.FindObjectsInit(objectAttributes);
                List<ObjectHandle> objectHandles = session.FindObjects(1);
                session.FindObjectsFinal();

                if (objectHandles.Count != 1)
                    return null;
                List<CKA> attributesToRead = new List<CKA>() { CKA.CKA_VALUE };
                List<ObjectAttribute> attributes = session.GetAttributeValue(objectHandles[0], attributesToRead);
                // One value is requested, so exactly one attribute is expected. Anything else
                // gives null.
                if (attributes.Count == 1)
                    return attributes[0].GetValueAsByteArray();
                return null;
            }
            catch (Exception e)
            {
                Shared.Log(e);
                return null;
            }
        }

        /// <summary>
        /// Returns the active certificates for slots 0 to slotCount-1 that are not already in
        /// knownCerts. For example, slotCount 3, knownCerts {1}, and certificates with IDs
        /// slot[0][active] and slot[1][active] give [(0, bytes)].
        /// </summary>
        public List<KeyValuePair<int,byte[]>> SearchForCertificates(int slotCount, List<int> knownCerts)
        {
            if (!ValidateSession(false))
                return null;

            // Duplicate IDs receive a numbered suffix in ListCertificates, so only one certificate
            // per ID can match the plain slot[n][active] key.
            Dictionary<string, byte[]> certificates = ListCertificates();

            
            var result = new List<KeyValuePair<int, byte[]>>();

            for (int i = 0; i < slotCount; i++)
            {
                if (knownCerts.Contains(i))
                    continue;

                string strKeyId = String.Format("slot[{0}][active]", i);

                byte[] bCert;
                if (certificates.TryGetValue(strKeyId, out bCert))
                {
                    result.Add(new KeyValuePair<int, byte[]>(i, bCert));
                }
            }
            return result;
        }

        /// <summary>
        /// The Release methods drop one handle and keep its ID. The null handle makes the next Load
        /// for that ID search again.
        /// </summary>
        public void ReleaseCertificate()
        {
            hCertificate = null;
        }
        public void ReleasePublicKey()
        {
            hPublicKey = null;
        }
        public void ReleasePrivateKey()
        {
            hPrivateKey = null;
        }        

        public Dictionary<string, string> ListPrivateKeys()
        {
            Dictionary<string, ObjectHandle> handles;
            return ListPrivateKeys(out handles);
        }

        /// <summary>
        /// Calls no ValidateSession and needs an open session. The result is keyed by CKA_ID
        /// decoded as UTF-8, with "(none)" for an empty or missing ID. Each value is the
        /// extractable flag as text, or null if the token returned no such attribute. The handles
        /// output uses the same keys.
        /// </summary>
        public Dictionary<string, string> ListPrivateKeys( out Dictionary<string, ObjectHandle> handles)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            handles = new Dictionary<string, ObjectHandle>();
            List<ObjectAttribute> objectClassAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            };

            session.FindObjectsInit(objectClassAttributes);
            while (true)
            {
                // Matches are fetched in batches of 20 until an empty batch ends the search.
                List<ObjectHandle> objectHandles = session.FindObjects(20);
                if (objectHandles.Count > 0)
                {
                    foreach (var handle in objectHandles)
                    {
                        List<CKA> objectAttributesToRead = new List<CKA>()
                        {
                            CKA.CKA_ID, CKA.CKA_EXTRACTABLE
                        };

                        List<ObjectAttribute> objectAttributes = session.GetAttributeValue(handle, objectAttributesToRead);
                        string strAttr = "";
                        String strKeyExtractable = null;

                        foreach (ObjectAttribute attribute in objectAttributes)
                        {
                            if (attribute.Type == (uint)CKA.CKA_ID)
                            {
                                byte[] b = attribute.GetValueAsByteArray();
                                string label = (b == null || b.Length==0) ? "(none)" : Encoding.UTF8.GetString(b);
                                strAttr = label;
                                // A repeated ID gets a numbered suffix, so both entries are kept.
                                // Three keys with ID "k" become "k", "k" plus suffix 1 and "k"
                                // plus suffix 2; the loop increments until the key is free.
                                if (result.ContainsKey(label))
                                {
                                    int nduplicate = 1;
                                    do
                                    {
                                        strAttr = String.Format("{0} - дубль {1}", label, nduplicate++);
                                    }
                                    while (result.ContainsKey(strAttr));
                                }
                            }
                            if (attribute.Type == (uint)CKA.CKA_EXTRACTABLE)
                            {
                                strKeyExtractable = attribute.GetValueAsBool() ? "извлекаемый" : "неизвлекаемый";
                            }
                        }
                        result.Add(strAttr, strKeyExtractable);
                        handles.Add(strAttr, handle);
                    }
                    
                }
                else
                {
                    break;
                }
            }                    
            session.FindObjectsFinal();
            return result;
        }

        public Dictionary<string, string> ListPublicKeys()
        {
            Dictionary<string, ObjectHandle> handles;
            return ListPublicKeys(out handles);
        }

        /// <summary>
        /// Same listing pattern as ListPrivateKeys. Each value is CKA_VALUE in Base64, or "(none)"
        /// when it is empty or missing.
        /// </summary>
        public Dictionary<string, string> ListPublicKeys(out Dictionary<string, ObjectHandle> handles)
        {
            List<ObjectAttribute> objectClassAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
            };
            Dictionary<string, string> strLabels = new Dictionary<string, string>();
            handles = new Dictionary<string, ObjectHandle>();
            session.FindObjectsInit(objectClassAttributes);
            while (true)
            {
                List<ObjectHandle> objectHandles = session.FindObjects(20);
                if (objectHandles.Count > 0)
                {
                    foreach (var handle in objectHandles)
                    {
                        List<CKA> objectAttributesToRead = new List<CKA>()
                        {
                            CKA.CKA_ID, CKA.CKA_VALUE    
                        };
                        string strAttr = "";
                        String strPubKeyValue = null;
                        List<ObjectAttribute> objectAttributes = session.GetAttributeValue(handle, objectAttributesToRead);
                        foreach (ObjectAttribute attribute in objectAttributes)
                        {
                            if (attribute.Type == (uint)CKA.CKA_ID)
                            {
                                byte[] b = attribute.GetValueAsByteArray();
                                string label = (b == null || b.Length == 0) ? "(none)" : Encoding.UTF8.GetString(b);
                                strAttr = label;
                                if (strLabels.ContainsKey(label))
                                {
                                    int nduplicate = 1;
                                    do
                                    {
                                        strAttr = String.Format("{0} - дубль {1}", label, nduplicate++);
                                    }
                                    while (strLabels.ContainsKey(strAttr));
                                }
                            }
                            if (attribute.Type == (uint)CKA.CKA_VALUE)
                            {
                                byte[] pubk = attribute.GetValueAsByteArray();
                                // Base64FormattingOptions.None keeps the text on one line with no
                                // inserted line breaks.
                                strPubKeyValue = (pubk == null || pubk.Length == 0) ? "(none)" : Convert.ToBase64String(pubk, Base64FormattingOptions.None);
                            }
                        }
                        
                        strLabels.Add(strAttr, strPubKeyValue);
                        handles.Add(strAttr, handle);
                    }
                }
                else
                {
                    break;
                }
            }
            session.FindObjectsFinal();
            return strLabels;
        }
        public Dictionary<string, byte[]> ListCertificates()
        {
            Dictionary<string, ObjectHandle> handles;
            return ListCertificates(out handles);
        }


        /// <summary>
        /// Same listing pattern, fetched in batches of 10. Each value is the raw CKA_VALUE bytes,
        /// which is the DER certificate for objects written by SaveCertificateDER, and null if the
        /// token returned no value.
        /// </summary>
        public Dictionary<string, byte[]> ListCertificates(out Dictionary<string, ObjectHandle> handles)                        
        {
            Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
            handles = new Dictionary<string, ObjectHandle>();
            
            List<ObjectAttribute> objectClassAttributes = new List<ObjectAttribute>()
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
            };
            session.FindObjectsInit(objectClassAttributes);
            while (true)
            {
                List<ObjectHandle> objectHandles = session.FindObjects(10);
                if (objectHandles.Count > 0)
                {
                    foreach (var handle in objectHandles)
                    {
                        List<CKA> objectAttributesToRead = new List<CKA>()
                        {
                            CKA.CKA_ID, CKA.CKA_VALUE
                        };
                        string strAttr = "";
                        byte[] bValue = null;
                        List<ObjectAttribute> objectAttributes = session.GetAttributeValue(handle, objectAttributesToRead);
                        foreach (ObjectAttribute attribute in objectAttributes)
                        {
                            if (attribute.Type == (uint)CKA.CKA_ID)
                            {                                
                                byte[] b = attribute.GetValueAsByteArray();
                                string label = (b == null || b.Length == 0) ? "(none)" : Encoding.UTF8.GetString(b);
                                strAttr = label;
                                if (result.ContainsKey(label))
                                {
                                    int nduplicate = 1;
                                    do
                                    {
                                        strAttr = String.Format("{0} - дубль {1}", label, nduplicate++);
                                    }
                                    while (result.ContainsKey(strAttr));
                                }
                            }
                            if (attribute.Type == (uint)CKA.CKA_VALUE) {
                                bValue = attribute.GetValueAsByteArray();
                            }
                        }
                        result.Add(strAttr, bValue);
                        handles.Add(strAttr, handle);
                    }
                    
                }
                else
                {
                    break;
                }
            }
            session.FindObjectsFinal();

            return result;
        }

        /// <summary>
        /// Destroys the given object directly, without validating the session. No cached handle or
        /// ID is cleared, even if it refers to the same object.
        /// </summary>
        public void DeleteObject(ObjectHandle handle)
        {
            session.DestroyObject(handle);
        }
    }
}
