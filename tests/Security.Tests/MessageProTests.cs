/*
 * Drives the Message-PRO key life cycle through the host. A request comes from create-csr, a
 * certificate for its subject is signed by a static EC key pair acting as CA, and finalize-key
 * binds that certificate to the key before the load, sign, change-password, delete and import
 * tests run. Each instance opens a policy session in its constructor and uses a fresh user id.
 * Host.Start begins a call, the test answers its forms with Host.Answer, and only then reads
 * Result. TokenTests reuses Signs and Certificate, so its certificates are signed by the same
 * static key.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GARDELIX;
using GARDELIX.Forms;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The Message-PRO provider through the Library stand-in, and import-legacy-key.
    /// </summary>
    [Collection("host")]
    public class MessageProTests
    {
        private const string Password = DemoKeys.Password;
        /// <summary>
        /// Created once per process and used only by Certificate, so every certificate made here,
        /// including those SoftToken stores, is signed by this one key.
        /// </summary>
        private static readonly AsymmetricCipherKeyPair ca = EcKeyPair();
        private readonly Host host;
        private readonly BrowserSession session;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own user id and finds
        /// its keys by it.
        /// </summary>
        private readonly string userId = Guid.NewGuid().ToString();

        public MessageProTests(Host host)
        {
            this.host = host;
            // Only this session is opened with DemoKeys.Policy; the other sessions in these tests
            // come from host.OpenSession() without arguments.
            session = host.OpenSession(DemoKeys.Policy);
        }

        private static AsymmetricCipherKeyPair EcKeyPair()
        {
            // A fresh key pair on each call; the mismatch case uses one to build a certificate
            // whose key matches no stored private key.
            var generator = GeneratorUtilities.GetKeyPairGenerator("EC");
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 256));
            return generator.GenerateKeyPair();
        }

        private static string Pem(object value)
        {
            // PemWriter picks the PEM label from the object's type, so the same helper serves any
            // object it can write.
            var text = new StringWriter();
            new PemWriter(text).WriteObject(value);
            return text.ToString();
        }

        /// <summary>
        /// A certificate with the subject and the key of the request, issued by the tests' CA.
        /// </summary>
        private static string Issue(Pkcs10CertificationRequest request, AsymmetricKeyParameter key = null) =>
            Pem(Certificate(request.GetCertificationRequestInfo().Subject, key ?? request.GetPublicKey()));

        /// <summary>
        /// A certificate for the subject and key, issued by the tests' CA for a year.
        /// </summary>
        public static X509Certificate Certificate(X509Name subject, AsymmetricKeyParameter key)
        {
            var generator = new X509V3CertificateGenerator();
            // The serial comes from the local clock ticks, so certificates issued at different
            // instants get different serials.
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetIssuerDN(new X509Name("CN=Test-CA"));
            generator.SetSubjectDN(subject);
            // Starting a day back keeps the certificate valid even if the checking clock runs a
            // little behind; it ends a year from now.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(key);
            // SHA-256 with ECDSA over the static CA key; Issue turns the returned object into PEM.
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", ca.Private));
        }

        /// <summary>
        /// Casts whatever PemReader reads, so a PEM holding something other than a certification
        /// request throws InvalidCastException.
        /// </summary>
        private static Pkcs10CertificationRequest Request(string pem) => (Pkcs10CertificationRequest)new PemReader(new StringReader(pem)).ReadObject();

        private Pkcs10CertificationRequest CreateCsr()
        {
            // Requests a key from the messagepro provider; the request fields come from the
            // csr-data.xml test file, not from this JSON.
            var reply = Host.Start(session, "create-csr", DemoKeys.User(userId, new JObject
            {
                { "GARDELIX_USER_NAME", "Сидоров Сидор" }, { "cryptoProvider", "messagepro" }, { "GARDELIX_CSR_DATA", Host.Data("csr-data.xml") }
            }));
            // Two forms come in turn: the device choice is confirmed by a press, then the new
            // key's password is typed. Result is read only after both are answered.
            Host.Answer<SelectDeviceForm>(Host.Press);
            Host.Answer<PasswordForm>(f => Host.Type(f, Password));
            return Request((string)reply.Result["data"]["requestPem"]);
        }

        /// <summary>
        /// The password is asked for unless the session has it from an earlier try.
        /// </summary>
        private JObject Finalize(string certificate, bool asked = true)
        {
            // Listing the keys first lets the session know the key before finalize-key addresses
            // it by user id.
            Host.Call(session, "enumerate-keys");
            var reply = Host.Start(session, "finalize-key", DemoKeys.User(userId, new JObject { { "certificate", certificate } }));
            if (asked)
                Host.Answer<PasswordForm>(f => Host.Type(f, Password));
            return reply.Result;
        }

        /// <summary>
        /// The full path to a usable key: request, certificate for the request's own key, finalize.
        /// It returns the PEM so callers can find the container or parse the certificate.
        /// </summary>
        private string FinalizedKey()
        {
            string certificate = Issue(CreateCsr());
            // The tests check success by the absence of a hasError key in the reply.
            Assert.False(Finalize(certificate).ContainsKey("hasError"));
            return certificate;
        }

        /// <summary>
        /// Searches gardelix/containers beside the test assembly for a folder whose cert.pem equals
        /// the certificate. Carriage returns are dropped and both sides are trimmed, so line
        /// endings don't matter. Returns null when nothing matches, which the delete test uses to
        /// prove removal.
        /// </summary>
        private static string ContainerOf(string certificate)
        {
            string root = Path.Combine(Path.GetDirectoryName(typeof(MessageProTests).Assembly.Location), "gardelix", "containers");
            return Directory.GetDirectories(root).FirstOrDefault(d => File.Exists(Path.Combine(d, "cert.pem")) &&
                File.ReadAllText(Path.Combine(d, "cert.pem")).Replace("\r", "").Trim() == certificate.Replace("\r", "").Trim());
        }

        /// <summary>
        /// Each password goes into one password form in turn. With a wrong one first, the host must
        /// show a second form for the next.
        /// </summary>
        private JObject Load(BrowserSession s, string user, params string[] passwords)
        {
            var reply = Host.Start(s, "load-key", DemoKeys.User(user));
            foreach (var password in passwords)
                Host.Answer<PasswordForm>(f => Host.Type(f, password));
            return reply.Result;
        }

        [Fact]
        public void CreateCsr_GivesAGostRequestWithTheFieldsSent_AndFinalizeKeyTakesOnlyItsCertificate()
        {
            var request = CreateCsr();
            // Verify checks the request's own signature against the public key it carries.
            Assert.True(request.Verify());
            var info = request.GetCertificationRequestInfo();
            Assert.Equal("1.2.643.7.1.1.1.1", info.SubjectPublicKeyInfo.Algorithm.Algorithm.Id);
            Assert.Contains("ООО Ромашка", info.Subject.GetValueList(X509Name.O).Cast<string>());
            // The first request attribute holds the requested extensions, and its first value is
            // read as the extension set.
            var extensions = X509Extensions.GetInstance(((Asn1Set)AttributePkcs.GetInstance(info.Attributes[0]).AttrValues)[0]);
            Assert.True(extensions.GetExtension(X509Extensions.KeyUsage).IsCritical);
            // The IntValue must equal exactly these two bits, so any extra key-usage bit fails.
            Assert.Equal(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation, KeyUsage.GetInstance(extensions.GetExtensionParsedValue(X509Extensions.KeyUsage)).IntValue);
            Assert.Equal("1.2.643.100.113.1", CertificatePolicies.GetInstance(extensions.GetExtensionParsedValue(X509Extensions.CertificatePolicies)).GetPolicyInformation()[0].PolicyIdentifier.Id);

            // A certificate with the request's subject but a freshly generated key must be
            // refused. The reply's data.message must say that the certificate and the private key
            // don't match.
            Assert.Contains("Сертификат и закрытый ключ не подходят друг к другу", (string)Finalize(Issue(request, EcKeyPair().Public))["data"]["message"]);

            // After the refused try the session still holds the password, so no form is answered,
            // and the matching certificate then finalizes.
            Assert.False(Finalize(Issue(request), false).ContainsKey("hasError"));
            // A new session without the policy must list the key for this user with a keyId set.
            Assert.Contains(Host.Call(host.OpenSession(), "enumerate-keys")["data"]["KEYS"], k => (string)k["USER_ID"] == userId && k["keyId"] != null);
        }

        [Fact]
        public void LoadKey_AsksAgainAfterAWrongPassword_AndSignGivesAVerifiableCms()
        {
            // FinalizedKey returns ASCII PEM, so its bytes parse straight into the certificate
            // that the signature is checked against.
            var certificate = new X509CertificateParser().ReadCertificate(Encoding.ASCII.GetBytes(FinalizedKey()));
            var signing = host.OpenSession();
            // The wrong password goes first and the right one second: the host must ask again
            // instead of failing.
            Assert.False(Load(signing, userId, "654321", Password).ContainsKey("hasError"));
            Signs(signing, certificate);
        }

        /// <summary>
        /// Signs a text through the preview and checks the CMS against the key's certificate.
        /// </summary>
        internal static void Signs(BrowserSession s, X509Certificate certificate)
        {
            // A preview form must be confirmed before the signature comes back.
            var signed = Host.Start(s, "sign", new JObject { { "GARDELIX_CONTENT", "платёжное поручение" } });
            Host.Answer<PreviewForm>(Host.Press);
            // The signature is detached, so the same UTF-8 bytes are supplied as content. Single
            // also requires exactly one signer.
            var cms = new CmsSignedData(new CmsProcessableByteArray(Encoding.UTF8.GetBytes("платёжное поручение")),
                Convert.FromBase64String((string)signed.Result["data"]["GARDELIX_SIGNATURE"]));
            Assert.True(cms.GetSignerInfos().GetSigners().Single().Verify(certificate));
        }

        [Fact]
        public void ChangePassword_OnlyTheNewPasswordLoadsTheKey()
        {
            FinalizedKey();
            Assert.False(DemoKeys.ChangePassword(host, userId, Password, "Secret7").ContainsKey("hasError"));
            // The old password is offered first and the new one second, which passes only if the
            // load ends without error.
            Assert.False(Load(host.OpenSession(), userId, Password, "Secret7").ContainsKey("hasError"));
        }

        [Fact]
        public void DeleteKey_RemovesTheContainer()
        {
            string certificate = FinalizedKey();
            Assert.NotNull(ContainerOf(certificate));
            // The delete needs the key's password, typed into the form that follows.
            var deleted = Host.Start(host.OpenSession(), "delete-key", DemoKeys.User(userId, new JObject { { "GARDELIX_CONTAINER_ONLY", false } }));
            Host.Answer<PasswordForm>(f => Host.Type(f, Password));
            Assert.False(deleted.Result.ContainsKey("hasError"));
            // After deletion no container folder holds that certificate any more.
            Assert.Null(ContainerOf(certificate));
        }

        [Fact]
        public void ImportLegacyKey_FromAFolderWithKeyCfg()
        {
            // A new, empty folder under a unique name.
            string legacy = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string importedId = Guid.NewGuid().ToString();
            // The variable is process-wide, so the finally clears it even when an assertion in
            // between fails.
            Environment.SetEnvironmentVariable("GARDELIX_FOLDER", legacy);
            try
            {
                // With the folder still empty, import must report an error.
                Assert.True(Host.Call(session, "import-legacy-key").ContainsKey("hasError"));

                // Copies the files of a freshly finalized key's container, so the imported key
                // opens with the same password.
                foreach (var file in Directory.GetFiles(ContainerOf(FinalizedKey())))
                    File.Copy(file, Path.Combine(legacy, Path.GetFileName(file)));
                // The ini-style key.cfg supplies the user id and name that enumerate-keys must
                // show after the import.
                File.WriteAllText(Path.Combine(legacy, "key.cfg"),
                    $"[info]\r\nuser_id={importedId}\r\nuser_name=Старый ключ\r\n[key]\r\nid=1\r\ntype=MessagePro5\r\nlocation=disk:\r\nserial=LEGACY01\r\nslot=0\r\n");
                Assert.False(Host.Call(session, "import-legacy-key").ContainsKey("hasError"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("GARDELIX_FOLDER", null);
            }
            Assert.Contains(Host.Call(host.OpenSession(), "enumerate-keys")["data"]["KEYS"], k => (string)k["USER_ID"] == importedId && (string)k["USER_NAME"] == "Старый ключ");
            // Loading by the imported id with the original password shows that the copied
            // container works.
            Assert.False(Load(host.OpenSession(), importedId, Password).ContainsKey("hasError"));
        }
    }
}
