/*
 * Tests hardware-token keys on softhsm2. SoftToken writes keys, certificates and the host's
 * metadata object onto a labelled token through PKCS#11. It plugs or pulls a token by adding or
 * removing that token's device line in the file named by GARDELIX_USB_BUS, then polls the token
 * manager until it agrees. TokenTests puts keys on token jc1 and drives enumerate, load, sign,
 * create-csr, finalize, change-password, delete and import through the host, unplugging jc1 in
 * Dispose. Certificates for keys made on the token come from MessageProTests' CA; requests the
 * host creates are signed by an openssl TestCa.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GARDELIX;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Forms;
using GARDELIX.Tokens;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// A softhsm2 token standing in for a JaCarta-2 device, written by the test through softhsm2
    /// itself and plugged in or pulled out on the stand-in bus.
    /// </summary>
    public class SoftToken
    {
        /// <summary>
        /// The user PIN each token is initialized with; tests type it into the host's password
        /// forms.
        /// </summary>
        public const string Pin = "1234567";
        private const string Library = "/usr/lib/softhsm/libsofthsm2.so";
        private static readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        /// <summary>
        /// Read from the token when the object is built and trimmed, because PKCS#11 pads text
        /// fields with spaces. The bus line and the token manager lookup both use it.
        /// </summary>
        public readonly string Serial;
        private readonly string label;

        /// <summary>
        /// softhsm2 sees only the tokens that exist when it starts, so they are made before the host.
        /// </summary>
        public static void InitTokens()
        {
            // Both tokens get the same user PIN and SO PIN; each softhsm2-util run is waited for
            // before the next.
            foreach (var label in new[] { "jc1", "jc2" })
                Process.Start(new ProcessStartInfo("softhsm2-util", $"--init-token --free --label {label} --pin {Pin} --so-pin 7654321") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
        }

        public SoftToken(string label)
        {
            this.label = label;
            Serial = Slot().GetTokenInfo().SerialNumber.Trim();
            // Destroys every object the logged-in session can see, so each test starts with an
            // empty token whatever an earlier test left.
            using (var session = Login())
                foreach (var handle in session.FindAllObjects(new List<IObjectAttribute>()))
                    session.DestroyObject(handle);
        }

        /// <summary>
        /// One library for the tests' own calls, loaded once the tokens exist; the driver stand-in
        /// leaves softhsm2 initialized when the host finalizes it.
        /// </summary>
        private static readonly Lazy<IPkcs11Library> library = new Lazy<IPkcs11Library>(() => factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Library, AppType.MultiThreaded));

        /// <summary>
        /// The first slot with a token whose trimmed label matches. First throws
        /// InvalidOperationException when no such token exists.
        /// </summary>
        private ISlot Slot() => library.Value.GetSlotList(SlotsType.WithTokenPresent).First(s => s.GetTokenInfo().Label.Trim() == label);

        /// <summary>
        /// A session of the user; the login is the token's, so the host may have made it already.
        /// </summary>
        private ISession Login()
        {
            // Read-write, because the callers create and destroy objects.
            var session = Slot().OpenSession(SessionType.ReadWrite);
            try
            {
                // Only the already-logged-in code is swallowed; any other PKCS#11 failure
                // propagates.
                session.Login(CKU.CKU_USER, Pin);
            }
            catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
            {
            }
            return session;
        }

        /// <summary>
        /// Chooses the factory overload by runtime type: string, bool or byte array; anything else
        /// is unboxed as CKO, which is how object classes are passed.
        /// </summary>
        private static IObjectAttribute A(CKA type, object value) => value is string s ? factories.ObjectAttributeFactory.Create(type, s)
            : value is bool b ? factories.ObjectAttributeFactory.Create(type, b) : value is byte[] bytes ? factories.ObjectAttributeFactory.Create(type, bytes)
            : factories.ObjectAttributeFactory.Create(type, (CKO)value);

        /// <summary>
        /// An EC key pair with that id and a certificate for it from the tests' CA.
        /// </summary>
        public X509Certificate NewKey(string id)
        {
            using (var session = Login())
            {
                // The DER-encoded prime256v1 OID, the form CKA_EC_PARAMS takes for a named curve.
                var curve = X9ObjectIdentifiers.Prime256v1.GetDerEncoded();
                // Both halves are token objects sharing the id. The public key is readable without
                // login, the private one only after it, and only the public handle is kept.
                session.GenerateKeyPair(factories.MechanismFactory.Create(CKM.CKM_EC_KEY_PAIR_GEN),
                    new List<IObjectAttribute> { A(CKA.CKA_TOKEN, true), A(CKA.CKA_ID, id), A(CKA.CKA_EC_PARAMS, curve), A(CKA.CKA_VERIFY, true), A(CKA.CKA_PRIVATE, false) },
                    new List<IObjectAttribute> { A(CKA.CKA_TOKEN, true), A(CKA.CKA_ID, id), A(CKA.CKA_SIGN, true), A(CKA.CKA_PRIVATE, true) },
                    out IObjectHandle publicKey, out _);
                // The point comes back wrapped in a DER OCTET STRING; unwrapping gives the raw
                // point that the SubjectPublicKeyInfo needs.
                var point = (Asn1OctetString)Asn1Object.FromByteArray(session.GetAttributeValue(publicKey, new List<CKA> { CKA.CKA_EC_POINT })[0].GetValueAsByteArray());
                // The certificate is built from that public key by MessageProTests.Certificate, so
                // the same static CA signs it.
                var certificate = MessageProTests.Certificate(new X509Name("CN=Токенов Токен"),
                    PublicKeyFactory.CreateKey(new SubjectPublicKeyInfo(new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, X9ObjectIdentifiers.Prime256v1), point.GetOctets())));
                // Stored as a public X.509 certificate object under the same id, with subject and
                // DER value, so the id ties the certificate to the key pair.
                session.CreateObject(new List<IObjectAttribute> { A(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                    A(CKA.CKA_TOKEN, true), A(CKA.CKA_PRIVATE, false), A(CKA.CKA_ID, id), A(CKA.CKA_SUBJECT, certificate.SubjectDN.GetDerEncoded()),
                    A(CKA.CKA_VALUE, certificate.GetEncoded()) });
                return certificate;
            }
        }

        /// <summary>
        /// The keys' metadata as the host keeps it, readable without login.
        /// </summary>
        public void PutMetadata(TokenMetadata metadata) => PutMetadata(PhysicalToken.Compress(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(metadata))));

        /// <summary>
        /// Stored as a public data object labelled gardelix-metadata, so it can be read without
        /// login. The bytes are taken as given, so the damaged-token case can store data that is
        /// not deflate.
        /// </summary>
        public void PutMetadata(byte[] compressed)
        {
            using (var session = Login())
                session.CreateObject(new List<IObjectAttribute> { A(CKA.CKA_CLASS, CKO.CKO_DATA), A(CKA.CKA_LABEL, "gardelix-metadata"), A(CKA.CKA_TOKEN, true),
                    A(CKA.CKA_PRIVATE, false), A(CKA.CKA_VALUE, compressed) });
        }

        /// <summary>
        /// KeyId is the fingerprint of the DER certificate, the same value the create-csr test
        /// compares with the listed keyId.
        /// </summary>
        public static KeyMetadata Metadata(string userName, int slot, X509Certificate certificate) => new KeyMetadata
        {
            UserName = userName, Slot = slot, KeyId = Utils.Fingerprint(certificate.GetEncoded()), Certificate = Convert.ToBase64String(certificate.GetEncoded())
        };

        /// <summary>
        /// Counts after login, so private keys count too; zero once the host has deleted the key.
        /// </summary>
        public int Objects(string id)
        {
            using (var session = Login())
                return session.FindAllObjects(new List<IObjectAttribute> { A(CKA.CKA_ID, id) }).Count;
        }

        /// <summary>
        /// A device path with fixed vendor and product ids and this token's serial, then a name
        /// after the bar. Unplug removes exactly this string.
        /// </summary>
        private string Line => $"USB\\VID_24DC&PID_0101\\{Serial}|JaCarta";

        /// <summary>
        /// Null when the variable is unset, in which case the File calls in Plug and Unplug throw.
        /// </summary>
        private static string Bus => Environment.GetEnvironmentVariable("GARDELIX_USB_BUS");

        /// <summary>
        /// Polls up to 150 times at 100 ms, about 15 seconds, until the token manager's view
        /// matches. The final Assert fails the test if it never does. The serial is upper-cased for
        /// the lookup.
        /// </summary>
        private void WaitFor(bool plugged)
        {
            for (int i = 0; i < 150 && (NativeMessagingHost.getTokenManager().GetPhysicalToken(Serial.ToUpper()) != null) != plugged; i++)
                Thread.Sleep(100);
            Assert.Equal(plugged, NativeMessagingHost.getTokenManager().GetPhysicalToken(Serial.ToUpper()) != null);
        }

        public void Plug()
        {
            // Appending keeps the lines of any other plugged token.
            File.AppendAllText(Bus, Line + "\n");
            WaitFor(true);
        }

        public void Unplug()
        {
            // Rewrites the file without this token's line, and a missing file becomes empty. For a
            // token that was never plugged, the wait passes at once.
            File.WriteAllLines(Bus, File.Exists(Bus) ? File.ReadAllLines(Bus).Where(l => l != Line) : new string[0]);
            WaitFor(false);
        }
    }

    [Collection("host")]
    public class TokenTests : IDisposable
    {
        /// <summary>
        /// One openssl root for the whole process, used to sign the requests the host creates.
        /// </summary>
        private static readonly TestCa ca = new TestCa();
        private readonly Host host;
        /// <summary>
        /// Each test instance gets jc1 emptied by the SoftToken constructor.
        /// </summary>
        private readonly SoftToken token = new SoftToken("jc1");
        private readonly string userId = Guid.NewGuid().ToString();
        private readonly BrowserSession session;

        public TokenTests(Host host)
        {
            this.host = host;
            session = host.OpenSession(DemoKeys.Policy);
        }

        /// <summary>
        /// Runs after every test, so the next one starts with jc1 pulled out.
        /// </summary>
        public void Dispose()
        {
            token.Unplug();
        }

        /// <summary>
        /// The user's key on the token, its metadata beside that of any other keys given, listed
        /// as the browser lists the keys before it uses one: the sessions hear of a plugged token
        /// only just after the token manager holds it.
        /// </summary>
        private X509Certificate KeyOnToken(TokenMetadata others = null)
        {
            // The keys and certificate share this id, which the delete test later counts.
            var certificate = token.NewKey("slot[0][active]");
            // Other entries are kept and this user's is added, so all of them reach the token in
            // one metadata object.
            var metadata = others ?? new TokenMetadata();
            metadata.Add(userId, SoftToken.Metadata("Токенов Токен", 0, certificate));
            token.PutMetadata(metadata);
            token.Plug();
            Host.Call(session, "enumerate-keys");
            return certificate;
        }

        /// <summary>
        /// Null when no listed key has that user id.
        /// </summary>
        private JToken Key(BrowserSession s, string user) => Host.Call(s, "enumerate-keys")["data"]["KEYS"].FirstOrDefault(k => (string)k["USER_ID"] == user);

        /// <summary>
        /// Each PIN goes into one password form in turn, the same scheme as the Message-PRO Load.
        /// </summary>
        private JObject Load(BrowserSession s, params string[] pins)
        {
            var reply = Host.Start(s, "load-key", DemoKeys.User(userId));
            foreach (var pin in pins)
                Host.Answer<PasswordForm>(f => Host.Type(f, pin));
            return reply.Result;
        }

        [Fact]
        public void TokenWatch_AddsTheKeysOfAPluggedTokenAndDropsThemWhenItIsPulledOut()
        {
            // jc2 gets metadata that is not deflate data and is plugged and pulled, so the host
            // must get past a bad token before jc1 is used.
            var damaged = new SoftToken("jc2");
            damaged.PutMetadata(Encoding.ASCII.GetBytes("not deflate"));
            damaged.Plug();
            damaged.Unplug();

            // A second entry with an unreadable certificate rides along with the valid key and
            // must still be listed.
            KeyOnToken(new TokenMetadata { { "broken-" + userId,
                new KeyMetadata { UserName = "Без сертификата", Slot = 1, Certificate = Convert.ToBase64String(Encoding.ASCII.GetBytes("not a certificate")) } } });
            Assert.NotNull(Key(session, "broken-" + userId));
            Assert.Equal("Токенов Токен", (string)Key(session, userId)["USER_NAME"]);
            Assert.False(Load(session, SoftToken.Pin).ContainsKey("hasError"));

            token.Unplug();
            // The sessions hear of it just after the token manager has let the token go.
            for (int i = 0; i < 50 && Host.Call(session, "get-loaded-key")["data"]["USER_ID"] != null; i++)
                Thread.Sleep(100);
            // Once the token is gone, neither the loaded key nor the listed key remains.
            Assert.Null(Host.Call(session, "get-loaded-key")["data"]["USER_ID"]);
            Assert.Null(Key(session, userId));
        }

        [Fact]
        public void CreateCsr_OnTheOnlyToken_GivesARequestOfANewKey_WhoseCertificateLastsPastARePlugAndSigns()
        {
            // jc1 is the only plugged token here, and no device choice is answered.
            token.Plug();
            var reply = Host.Start(session, "create-csr", DemoKeys.User(userId, new JObject
            {
                { "GARDELIX_USER_NAME", "Токенов Токен" }, { "cryptoProvider", "jacarta2" }, { "GARDELIX_CSR_DATA", Host.Data("csr-data.xml") }
            }));
            // A wrong PIN first, then the right one.
            Host.Answer<PasswordForm>(f => Host.Type(f, "0000000"));
            Host.Answer<PasswordForm>(f => Host.Type(f, SoftToken.Pin));
            string request = (string)reply.Result["data"]["requestPem"];
            Assert.True(((Pkcs10CertificationRequest)new PemReader(new StringReader(request)).ReadObject()).Verify());
            // The subject, printed by openssl one attribute per line, must carry the common name
            // from the request data.
            Assert.Contains("commonName                = Иванов Иван Иванович", ca.Subject(request));

            string certificate = ca.Issue(request);
            // The key is listed again before finalize-key, as in the Message-PRO Finalize.
            Host.Call(session, "enumerate-keys");
            var finalized = Host.Start(session, "finalize-key", DemoKeys.User(userId, new JObject { { "certificate", certificate } }));
            Host.Answer<PasswordForm>(f => Host.Type(f, SoftToken.Pin));
            Assert.False(finalized.Result.ContainsKey("hasError"), finalized.Result.ToString());

            token.Unplug();
            token.Plug();
            var issued = (X509Certificate)new PemReader(new StringReader(certificate)).ReadObject();
            // A new session after the replug must list the key with the issued certificate's
            // fingerprint as keyId, which shows the certificate was stored on the token.
            var replugged = host.OpenSession();
            Assert.Equal(Utils.Fingerprint(issued.GetEncoded()), (string)Key(replugged, userId)["keyId"]);
            Assert.False(Load(replugged, SoftToken.Pin).ContainsKey("hasError"));
            MessageProTests.Signs(replugged, issued);
        }

        [Fact]
        public void LoadKey_AsksAgainAfterAWrongPin_AndSignGivesAVerifiableCms()
        {
            var certificate = KeyOnToken();
            Assert.False(Load(session, "0000000", SoftToken.Pin).ContainsKey("hasError"));
            MessageProTests.Signs(session, certificate);
        }

        [Fact]
        public void ChangePassword_ChangesThePinOnTheToken()
        {
            KeyOnToken();
            // The finally restores the PIN because the SoftToken constructor clears objects but
            // leaves the PIN, so a changed PIN would break later tests.
            ChangePin(SoftToken.Pin, "7777777");
            try
            {
                // The old PIN is offered first and the new one second; the load must then end
                // without error.
                Assert.False(Load(host.OpenSession(), SoftToken.Pin, "7777777").ContainsKey("hasError"));
            }
            finally
            {
                ChangePin("7777777", SoftToken.Pin);
            }
        }

        private void ChangePin(string from, string to) =>
            Assert.False(DemoKeys.ChangePassword(host, userId, from, to).ContainsKey("hasError"));

        [Fact]
        public void DeleteKey_RemovesTheObjectsFromTheToken()
        {
            KeyOnToken();
            var deleted = Host.Start(session, "delete-key", DemoKeys.User(userId, new JObject { { "GARDELIX_CONTAINER_ONLY", false } }));
            Host.Answer<PasswordForm>(f => Host.Type(f, SoftToken.Pin));
            Assert.False(deleted.Result.ContainsKey("hasError"), deleted.Result.ToString());
            // No object with that id is left, so the key pair and the certificate are all gone.
            Assert.Equal(0, token.Objects("slot[0][active]"));
        }

        [Fact]
        public void ImportLegacyKey_RenamesAnEnumeratedKey()
        {
            KeyOnToken();
            // Renames the key already listed for userId to the legacy id and name after the PIN is
            // given.
            var imported = Host.Start(session, "import-legacy-key", new JObject
            {
                { "GARDELIX_USER_ID", userId }, { "GARDELIX_LEGACY_USER_ID", "old123" }, { "GARDELIX_LEGACY_USER_NAME", "Старый Токен" }
            });
            Host.Answer<PasswordForm>(f => Host.Type(f, SoftToken.Pin));
            Assert.False(imported.Result.ContainsKey("hasError"), imported.Result.ToString());
            // The key is now listed under old123 with the legacy name.
            Assert.Equal("Старый Токен", (string)Key(session, "old123")["USER_NAME"]);
        }
    }
}
