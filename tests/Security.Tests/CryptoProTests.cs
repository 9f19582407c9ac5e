/*
 * Drives the key lifecycle of the cryptopro provider: create a CSR with a unique user name, let
 * TestCa issue a certificate, finalize the key, then load, sign, change the password or delete.
 * Dialogs are answered through Host in the order the host shows them: device selection, then one
 * password form per prompt. ContainerOf finds the provider's on-disk container by matching the
 * certificate DER under $HOME/.cpro4.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GARDELIX;
using GARDELIX.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The CryptoPro CSP 4 provider through the cpro4.dll stand-in.
    /// </summary>
    [Collection("host")]
    public class CryptoProTests
    {
        private const string Password = "Abcd1234";
        /// <summary>
        /// Static, so one test CA issues and verifies for every test in the class.
        /// </summary>
        private static readonly TestCa ca = new TestCa();
        private readonly Host host;
        private readonly BrowserSession session;
        /// <summary>
        /// A fresh id and name for each test, so containers and key listings from earlier tests are
        /// not matched; the name gets 8 hex characters of a GUID.
        /// </summary>
        private readonly string userId = Guid.NewGuid().ToString();
        private readonly string userName = "Петров Пётр " + Guid.NewGuid().ToString("N").Substring(0, 8);

        public CryptoProTests(Host host)
        {
            this.host = host;
            // The session is opened with the Demo password policy (minimum length 6), which
            // Password also meets.
            session = host.OpenSession(DemoKeys.Policy);
        }

        private string CreateCsr()
        {
            // The subject name in csr-data.xml is replaced by userName, so the issued subject can
            // be checked against this test's name.
            var request = DemoKeys.User(userId, new JObject
            {
                { "GARDELIX_USER_NAME", userName }, { "cryptoProvider", "cryptopro" },
                { "GARDELIX_CSR_DATA", Host.Data("csr-data.xml").Replace("Иванов Иван Иванович", userName) }
            });
            // The request runs on another thread while the device choice and then the password are
            // answered; Result waits for the reply.
            var reply = Host.Start(session, "create-csr", request);
            Host.Answer<SelectDeviceForm>(Host.Press);
            Host.Answer<PasswordForm>(f => Host.Type(f, Password));
            return (string)reply.Result["data"]["requestPem"];
        }

        private string FinalizedKey()
        {
            string certificate = ca.Issue(CreateCsr());
            // enumerate-keys runs before finalize-key, the same order DemoKeys.Finalized uses.
            Host.Call(session, "enumerate-keys");
            var reply = Host.Start(session, "finalize-key", DemoKeys.User(userId, new JObject { { "certificate", certificate } }));
            Host.Answer<PasswordForm>(f => Host.Type(f, Password));
            Assert.False(reply.Result.ContainsKey("hasError"), reply.Result.ToString());
            return certificate;
        }

        /// <summary>
        /// Answers one password prompt for each entry, in order; the number of entries must match
        /// the prompts the host shows, or Answer times out.
        /// </summary>
        private JObject Load(BrowserSession s, params string[] passwords)
        {
            var reply = Host.Start(s, "load-key", DemoKeys.User(userId));
            foreach (var password in passwords)
                Host.Answer<PasswordForm>(f => Host.Type(f, password));
            return reply.Result;
        }

        private static string ContainerOf(string certificatePem)
        {
            // Splitting a PEM on "-----" leaves the Base64 body at index 2, after "" and "BEGIN
            // CERTIFICATE"; Convert.FromBase64String ignores its line breaks.
            var der = Convert.FromBase64String(certificatePem.Split(new[] { "-----" }, StringSplitOptions.None)[2]);
            string root = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".cpro4");
            // Returns the first container folder whose cert.der has exactly these bytes, or null
            // if there is none or no folder holds one.
            return Directory.GetDirectories(root).FirstOrDefault(d => File.Exists(Path.Combine(d, "cert.der")) && File.ReadAllBytes(Path.Combine(d, "cert.der")).SequenceEqual(der));
        }

        [Fact]
        public void CreateCsr_GivesTheSubjectSent_AndFinalizeKeyStoresItsCertificate()
        {
            var providers = Host.Call(session, "get-providers")["data"]["GARDELIX_CRYPTO_PROVIDERS"];
            Assert.Contains(providers, p => (string)p["PROVIDER_NAME"] == "CryptoPro_40");

            string request = CreateCsr();
            // ca.Subject gives one padded "field = value" line per attribute, so the check matches
            // the name sent and the organization from csr-data.xml.
            Assert.Contains("commonName                = " + userName, ca.Subject(request));
            Assert.Contains("organizationName          = ООО Ромашка", ca.Subject(request));

            string certificate = FinalizedKey();
            Assert.NotNull(ContainerOf(certificate));
            // A session opened without a policy must still list the key with its user name and a
            // keyId.
            var key = Host.Call(host.OpenSession(), "enumerate-keys")["data"]["KEYS"].First(k => (string)k["USER_ID"] == userId);
            Assert.Equal(userName, (string)key["USER_NAME"]);
            Assert.NotNull((string)key["keyId"]);
        }

        [Fact]
        public void LoadKey_AsksAgainAfterAWrongPassword_AndSignGivesAVerifiableCms()
        {
            FinalizedKey();
            var signing = host.OpenSession();
            // The first password is wrong, so a second prompt must appear and the right password
            // must load the key.
            Assert.False(Load(signing, "654321", Password).ContainsKey("hasError"));
            Signs(signing);
        }

        private static void Signs(BrowserSession s)
        {
            var signed = Host.Start(s, "sign", new JObject { { "GARDELIX_CONTENT", "платёжное поручение" } });
            Host.Answer<PreviewForm>(Host.Press);
            var signature = Convert.FromBase64String((string)signed.Result["data"]["GARDELIX_SIGNATURE"]);
            // The CMS must verify against the signed content and must fail against different text.
            Assert.True(ca.Verifies(signature, Encoding.UTF8.GetBytes("платёжное поручение")));
            Assert.False(ca.Verifies(signature, Encoding.UTF8.GetBytes("другое поручение")));
        }

        [Fact]
        public void ChangePassword_OnlyTheNewPasswordLoadsTheKey()
        {
            FinalizedKey();
            Assert.False(DemoKeys.ChangePassword(host, userId, Password, "Sécret789012").ContainsKey("hasError"));
            var signing = host.OpenSession();
            // Three prompts: the old password, a look-alike with a grave accent, then the new
            // password; only the third may load the key.
            Assert.False(Load(signing, Password, "Sècret789012", "Sécret789012").ContainsKey("hasError"));
            Signs(signing);
        }

        [Fact]
        public void DeleteKey_RemovesTheContainer()
        {
            string certificate = FinalizedKey();
            // GARDELIX_CONTAINER_ONLY false asks for the password, and the container on disk must
            // go as well as the key entry.
            var deleted = Host.Start(host.OpenSession(), "delete-key", DemoKeys.User(userId, new JObject { { "GARDELIX_CONTAINER_ONLY", false } }));
            Host.Answer<PasswordForm>(f => Host.Type(f, Password));
            Assert.False(deleted.Result.ContainsKey("hasError"), deleted.Result.ToString());
            Assert.Null(ContainerOf(certificate));
            Assert.DoesNotContain(Host.Call(host.OpenSession(), "enumerate-keys")["data"]["KEYS"], k => (string)k["USER_ID"] == userId);
        }
    }
}
