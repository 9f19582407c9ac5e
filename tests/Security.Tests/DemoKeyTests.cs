/*
 * Exercises the key requests with the Demo provider through BrowserSession: selecting a provider,
 * creating a CSR in one step or in three (prepare, ask-password, create-with-password), finalizing
 * with the certificate from demo-user.pem, loading, signing, deleting and changing the password.
 * DemoKeys holds the request sequences these tests and the other test classes share. Each sequence
 * starts a request on a worker thread and answers its dialogs on the UI thread in the order the
 * host shows them; a wrong order or a missing answer makes Host.Answer time out.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using GARDELIX;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The key jobs with the Demo provider (password 123456), dialogs answered on the UI thread.
    /// </summary>
    [Collection("host")]
    public class DemoKeyTests
    {
        private const string Password = DemoKeys.Password;
        private readonly Host host;
        private readonly BrowserSession session;

        public DemoKeyTests(Host host)
        {
            this.host = host;
            session = host.OpenSession(DemoKeys.Policy);
        }

        private static JObject User(string userId, JObject data = null) => DemoKeys.User(userId, data);

        private static JObject CsrRequest(string userId) => DemoKeys.CsrRequest(userId);

        /// <summary>
        /// Hashes the UTF-8 password and formats it with Utils.ByteArrayToString, the format
        /// HASH_RESULT is compared in.
        /// </summary>
        private static string Sha(HashAlgorithm hash, string text) => Utils.ByteArrayToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text)));

        private string CreateKey() => DemoKeys.Create(session);

        private string FinalizedKey() => DemoKeys.Finalized(session);

        private BrowserSession LoadKey(string userId, JObject config = null) => DemoKeys.Load(host, userId, config);

        /// <summary>
        /// Returns null when no listed key has that USER_ID, which the deletion test relies on.
        /// </summary>
        private JToken Key(BrowserSession s, string userId) =>
            Host.Call(s, "enumerate-keys")["data"]["KEYS"].FirstOrDefault(k => (string)k["USER_ID"] == userId);

        [Fact]
        public void SelectProvider_AsksOnlyAmongSeveral()
        {
            // With two providers a selection dialog appears; choosing index 1 gives "cryptopro".
            var reply = Host.Start(session, "select-provider", User("new-user", new JObject { { "GARDELIX_CRYPTO_PROVIDERS", new JArray("demo", "cryptopro") } }));
            Host.Answer<SelectCryptoProviderForm>(f => Host.Choose(f, 1));
            Assert.Equal("cryptopro", (string)reply.Result["data"]["cryptoProvider"]);

            reply = Host.Start(session, "select-provider", User("new-user", new JObject { { "GARDELIX_CRYPTO_PROVIDERS", new JArray("demo", "cryptopro") } }));
            Host.Answer<SelectCryptoProviderForm>(Host.Refuse);
            Assert.True((bool)reply.Result["hasError"]);

            // With only one provider no dialog is shown, and "Demo" comes back as "demo".
            var only = Host.Call(session, "select-provider", User("new-user", new JObject { { "GARDELIX_CRYPTO_PROVIDERS", new JArray("Demo") } }));
            Assert.Equal("demo", (string)only["data"]["cryptoProvider"]);
        }

        [Fact]
        public void CreateCsr_SavesTheNewKey()
        {
            // A container entry under HKCU with a provider type and slot but no user id;
            // enumerate-keys must not list it as a key with a null USER_ID, and the entry is
            // deleted afterwards.
            string orphan = @"Software\GARDELIX\Containers\" + Guid.NewGuid();
            using (var container = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(orphan))
            {
                container.SetValue("CryptoProviderType", "Demo");
                container.SetValue("Slot", 0);
            }
            Assert.DoesNotContain(Host.Call(host.OpenSession(), "enumerate-keys")["data"]["KEYS"], k => (string)k["USER_ID"] == null);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(orphan);

            var refused = Host.Start(session, "create-csr", CsrRequest("refusing-user"));
            Host.Answer<SelectDeviceForm>(Host.Refuse);
            // Refusing the device dialog gives the localized refusal message, since the fixture
            // sets the language to Russian.
            Assert.Equal(Shared.LS(Shared.I.ERR_USER_REFUSED_TO_SELECT), (string)refused.Result["data"]["message"]);

            string userId = CreateKey();
            var key = Key(session, userId);
            Assert.Equal("Иванов Иван Иванович", (string)key["USER_NAME"]);
            Assert.Equal("ООО Ромашка", (string)key["ORGANIZATION"]);
            // A created but not finalized key has no keyId, while the name and organization come
            // from csr-data.xml.
            Assert.Null(key["keyId"]);
        }

        [Fact]
        public void PrepareCsr_AskPassword_CreateCsrWithPassword_WarnsOfAWeakPassword()
        {
            string userId = Guid.NewGuid().ToString();
            // prepare-csr answers the device dialog and returns a CONTEXT_ID that the next two
            // requests must carry.
            var prepared = Host.Start(session, "prepare-csr", CsrRequest(userId));
            Host.Answer<SelectDeviceForm>(Host.Press);
            string contextId = (string)prepared.Result["data"]["CONTEXT_ID"];

            var asked = Host.Start(session, "ask-password", new JObject { { "CONTEXT_ID", contextId } });
            Host.Answer<PasswordForm>(f =>
            {
                // Pressing Continue with empty fields must leave the password form open; the typed
                // password is then accepted.
                Host.Press(f);
                Assert.True(f.Visible);
                Host.Type(f, Password);
            });
            // HASH_RESULT is the SHA-256 of the password, so the page can check it without seeing
            // the password.
            Assert.Equal(Sha(SHA256.Create(), Password), (string)asked.Result["data"]["HASH_RESULT"]);

            var created = Host.Start(session, "create-csr-with-password", new JObject { { "CONTEXT_ID", contextId }, { "WEAK_PASSWORD", true } });
            // WEAK_PASSWORD true brings up the weak password warning; answering No still yields a
            // CSR and a saved key, per the asserts below.
            Host.Answer<WeakPasswordForm>(f => Host.Click(f, DialogResult.No));
            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", (string)created.Result["data"]["requestPem"]);
            Assert.NotNull(Key(session, userId));
        }

        [Fact]
        public void FinalizeKey_StoresTheCertificateForLaterSessions()
        {
            string userId = FinalizedKey();
            var key = Key(host.OpenSession(), userId);
            string der = Host.Data("demo-user.pem").Split(new[] { "-----" }, StringSplitOptions.None)[2];
            // keyId is the fingerprint of the certificate DER, and OGRN is taken from that
            // certificate, both seen from a new session.
            Assert.Equal(Utils.Fingerprint(Convert.FromBase64String(der)), (string)key["keyId"]);
            Assert.Equal("1027700132195", (string)key["OGRN"]);
        }

        [Fact]
        public void LoadKey_AsksAgainAfterAWrongPassword()
        {
            string userId = FinalizedKey();
            var fresh = host.OpenSession();
            var loaded = Host.Start(fresh, "load-key", User(userId));
            // The wrong password is answered first, so the host must show a second password form.
            Host.Answer<PasswordForm>(f => Host.Type(f, "654321"));
            Host.Answer<PasswordForm>(f => Host.Type(f, Password));
            Assert.Contains(loaded.Result["data"]["DN"], a => (string)a["Value"] == "Иванов Иван Иванович");

            Assert.Equal(userId, (string)Host.Call(fresh, "get-loaded-key")["data"]["USER_ID"]);
            Assert.Empty(Host.Call(fresh, "get-certificate-fields")["data"]["certificates"]);
            // The cached password is taken before unload-key; the assert after unload shows that
            // this held object still gives the password.
            var cached = fresh.cache.GetPassword(userId);
            Host.Call(fresh, "unload-key");
            Assert.Equal(Password, cached.CopyText());
            Assert.Null(Host.Call(fresh, "get-loaded-key")["data"]["USER_ID"]);
        }

        [Fact]
        public void PreloadKey_AskPassword_LoadKeyWithPassword()
        {
            string userId = FinalizedKey();
            var fresh = host.OpenSession();
            // preload-key needs no dialog and returns the CONTEXT_ID for ask-password and
            // load-key-with-password.
            string contextId = (string)Host.Call(fresh, "preload-key", User(userId))["data"]["CONTEXT_ID"];
            var asked = Host.Start(fresh, "ask-password", new JObject { { "CONTEXT_ID", contextId } });
            Host.Answer<PasswordForm>(f => Host.Type(f, Password));
            Assert.Equal(Sha(SHA256.Create(), Password), (string)asked.Result["data"]["HASH_RESULT"]);

            // Loads with the password given to ask-password, with no further dialog, so Call is
            // used instead of Start.
            var loaded = Host.Call(fresh, "load-key-with-password", new JObject { { "CONTEXT_ID", contextId }, { "WEAK_PASSWORD", false } });
            Assert.Equal((string)Key(fresh, userId)["keyId"], (string)loaded["data"]["KEY_ID"]);
            Assert.Equal(userId, (string)Host.Call(fresh, "get-loaded-key")["data"]["USER_ID"]);
        }

        [Fact]
        public void Sign_ShowsThePreviewAndSignsContentAndFiles()
        {
            var signing = LoadKey(FinalizedKey());
            var file = Encoding.UTF8.GetBytes("файл");
            var request = new JObject
            {
                { "GARDELIX_CONTENT", "платёжное поручение" },
                { "GARDELIX_FILES", new JArray(
                    new JObject { { "FILE_NAME", "a.txt" }, { "FILE_DATA", new JArray(Convert.ToBase64String(file)) } },
                    new JObject { { "FILE_NAME", "b.txt" }, { "FILE_DATA", new JArray(Convert.ToBase64String(file), Convert.ToBase64String(file)) } }) }
            };
            var signed = Host.Start(signing, "sign", request);
            Host.Answer<PreviewForm>(Host.Press);
            var data = signed.Result["data"];
            Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("платёжное поручение"))), (string)data["GARDELIX_SIGNATURE"]);
            Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(file)), (string)data["GARDELIX_FILE_SIGNATURES"][0]["FILE_SIGNATURE"]);
            // The signature of the two-chunk file equals the SHA-1 of both chunks joined in order.
            Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(file.Concat(file).ToArray())), (string)data["GARDELIX_FILE_SIGNATURES"][1]["FILE_SIGNATURE"]);

            var refused = Host.Start(signing, "sign", new JObject { { "GARDELIX_CONTENT", "x" } });
            Host.Answer<PreviewForm>(Host.Refuse);
            Assert.Equal(Shared.LS(Shared.I.ERR_USER_REFUSED_TO_SIGN), (string)refused.Result["data"]["message"]);
        }

        [Fact]
        public void Sign_WithoutPreviewWhenTheSessionDisablesIt()
        {
            // disablePreviewForm in the session config skips the preview, so sign answers without
            // any dialog.
            var quiet = LoadKey(FinalizedKey(), new JObject { { "disablePreviewForm", true } });
            Assert.NotNull((string)Host.Call(quiet, "sign", new JObject { { "GARDELIX_CONTENT", "x" } })["data"]["GARDELIX_SIGNATURE"]);
        }

        [Fact]
        public void DeleteKey_ContainerOnly_ForgetsTheKey()
        {
            string userId = FinalizedKey();
            // Deleting only the container needs no password, so Call is used, and a new session
            // must no longer list the key.
            Assert.False(Host.Call(session, "delete-key", User(userId, new JObject { { "GARDELIX_CONTAINER_ONLY", true } })).ContainsKey("hasError"));
            Assert.Null(Key(host.OpenSession(), userId));
        }

        [Fact]
        public void ChangePassword_ReachesTheProvider()
        {
            string userId = FinalizedKey();
            var finish = DemoKeys.ChangePassword(host, userId, Password, "654321");
            // The reply message names DemoProvider.ChangePrivateKeyPassword, which shows the
            // request reached the provider.
            Assert.Contains("DemoProvider.ChangePrivateKeyPassword", (string)finish["data"]["message"]);

            var unknown = Host.Call(session, "change-password-init", User("nobody"));
            // For an unknown user id the reply message contains that id.
            Assert.Contains("nobody", (string)unknown["data"]["message"]);
        }
    }

    /// <summary>
    /// Demo keys made and loaded through the requests, as the page does it.
    /// </summary>
    public static class DemoKeys
    {
        public const string Password = "123456";

        /// <summary>
        /// A session password policy that the Demo password meets.
        /// </summary>
        public static JObject Policy => new JObject { { "passwordPolicy", new JObject { { "password_min_length", 6 } } } };

        /// <summary>
        /// Sets GARDELIX_USER_ID on the object passed in and returns that same object, or a new one
        /// when data is null.
        /// </summary>
        public static JObject User(string userId, JObject data = null)
        {
            data = data ?? new JObject();
            data["GARDELIX_USER_ID"] = userId;
            return data;
        }

        public static JObject CsrRequest(string userId) => User(userId, new JObject
        {
            { "GARDELIX_USER_NAME", "Иванов Иван Иванович" }, { "GARDELIX_CSR_DATA", Host.Data("csr-data.xml") }, { "cryptoProvider", "demo" }
        });

        public static string Create(BrowserSession session)
        {
            // A random user id keeps every created key apart from keys of other tests.
            string userId = Guid.NewGuid().ToString();
            var reply = Host.Start(session, "create-csr", CsrRequest(userId));
            Host.Answer<SelectDeviceForm>(Host.Press);
            Host.Answer<PasswordForm>(f => Host.Type(f, Password));
            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", (string)reply.Result["data"]["requestPem"]);
            return userId;
        }

        public static string Finalized(BrowserSession session)
        {
            string userId = Create(session);
            // enumerate-keys runs before finalize-key; every Demo key is finalized with the same
            // demo-user.pem certificate.
            Host.Call(session, "enumerate-keys");
            var reply = Host.Start(session, "finalize-key", User(userId, new JObject { { "certificate", Host.Data("demo-user.pem") } }));
            Host.Answer<PasswordForm>(f => Host.Type(f, Password));
            Assert.False(reply.Result.ContainsKey("hasError"), reply.Result.ToString());
            return userId;
        }

        /// <summary>
        /// change-password-init with the old password, ask-password with the new one, then
        /// change-password-finish; its reply.
        /// </summary>
        public static JObject ChangePassword(Host host, string userId, string from, string to)
        {
            // Runs in a new policy session, so the password state of the caller's session is left
            // alone.
            var session = host.OpenSession(Policy);
            var init = Host.Start(session, "change-password-init", User(userId));
            Host.Answer<PasswordForm>(f => Host.Type(f, from));
            string contextId = (string)init.Result["data"]["CONTEXT_ID"];
            var asked = Host.Start(session, "ask-password", new JObject { { "CONTEXT_ID", contextId } });
            Host.Answer<PasswordForm>(f => Host.Type(f, to));
            // Waits for the ask-password reply so the new password is recorded before
            // change-password-finish uses the context.
            asked.Wait();
            return Host.Call(session, "change-password-finish", new JObject { { "CONTEXT_ID", contextId }, { "WEAK_PASSWORD", false } });
        }

        /// <summary>
        /// Loads the key in a session of its own: the session that made the key keeps its password.
        /// </summary>
        public static BrowserSession Load(Host host, string userId, JObject config = null)
        {
            var s = host.OpenSession(config);
            var reply = Host.Start(s, "load-key", User(userId));
            // One password answer: a wrong Password here fails the assert below.
            Host.Answer<PasswordForm>(f => Host.Type(f, Password));
            Assert.False(reply.Result.ContainsKey("hasError"), reply.Result.ToString());
            return s;
        }
    }
}
