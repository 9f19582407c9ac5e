/*
 * Checks the host's session handling in two ways. Raw frames go through a separately started
 * HostProcess, for requests made without or before a session; the shared Host fixture serves calls
 * in open sessions. The raw tests cover a missing sessionId, the pre-open token and version, an
 * open-session signed by an unrelated key, and get-info before any session opens. The fixture
 * tests cover get-info, language switching, close, exit, the provider list and the MAC address.
 */
using System;
using GARDELIX;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Sharing the host collection makes xUnit run these tests one after another with the other
    /// host classes.
    /// </summary>
    [Collection("host")]
    public class SessionTests
    {
        private readonly Host host;

        public SessionTests(Host host)
        {
            this.host = host;
        }

        [Fact]
        public void Host_AnswersEveryFrameUntilStdinCloses()
        {
            using (var process = new HostProcess())
            {
                var request = HostProcess.Request("get-info");
                // Without sessionId the host must still answer the frame, with an error text
                // naming the null sessionId.
                request.Remove("sessionId");
                Assert.Contains("sessionId == null", (string)process.Send(request)["error"]);

                var reply = process.Send(HostProcess.Request("pre-open-session", new JObject { { "interface-language", "en" } }));
                Assert.False(string.IsNullOrEmpty((string)reply["data"]["token"]));
                Assert.Equal("01000000", (string)reply["data"]["version"]);

                reply = process.Send(HostProcess.Request("get-info"));
                Assert.Equal("SESSION_NOT_OPENED", (string)reply["data"]["code"]);
                // Close must report true once the host has handled the frames and its input is
                // closed.
                Assert.True(process.Close());
            }
        }

        [Fact]
        public void OpenSession_SignedByAnotherKey_IsRefused()
        {
            using (var process = new HostProcess())
            {
                string token = (string)process.Send(HostProcess.Request("pre-open-session"))["data"]["token"];
                string signedData = new JObject { { "token", token } }.ToString();
                // A new random key signs a well-formed payload that holds the real token, so only
                // the key differs from an accepted open.
                string signature = EllipticCurve.Ecdsa.sign(signedData, new EllipticCurve.PrivateKey()).toBase64();

                var reply = process.Send(HostProcess.Request("open-session", new JObject { { "signedData", signedData }, { "signature", signature } }));
                Assert.True((bool)reply["hasError"]);
                // After the refused open, the process still has no session.
                Assert.Equal("SESSION_NOT_OPENED", (string)process.Send(HostProcess.Request("get-info"))["data"]["code"]);
            }
        }

        [Fact]
        public void GetInfo_TellsSessionAndVersion()
        {
            var session = host.OpenSession();
            var data = Host.Call(session, "get-info")["data"];
            Assert.Equal(session.id, (string)data["GARDELIX_SESSION_ID"]);
            // The count must equal the static key list shared by all BrowserSession instances.
            Assert.Equal(BrowserSession.keys.Count, (int)data["GARDELIX_KEY_COUNT"]);
        }

        [Fact]
        public void SetLanguage_SwitchesAndFallsBackToRussian()
        {
            var session = host.OpenSession();
            Host.Call(session, "set-language", new JObject { { "interface-language", "en" } });
            // After switching to en, the unknown-method error comes back in English.
            Assert.Equal("Unsupported method", (string)Host.Call(session, "no-such-method")["data"]["message"]);
            Host.Call(session, "set-language", new JObject { { "interface-language", "xx" } });
            // An unsupported code leaves the process-wide language at RU.
            Assert.Equal(LocalizableForm.Language.RU, LocalizableForm.language);
        }

        [Fact]
        public void CloseSession_RefusesLaterRequests()
        {
            var session = host.OpenSession();
            Assert.False(Host.Call(session, "close-session").ContainsKey("hasError"));
            Assert.Equal("SESSION_NOT_OPENED", (string)Host.Call(session, "get-info")["data"]["code"]);
        }

        [Fact]
        public void Exit_AnswersExit()
        {
            Assert.Equal("exit", (string)Host.Call(host.OpenSession(), "exit")["data"]);
        }

        [Fact]
        public void GetProviders_ListsTheRegisteredProviders()
        {
            var providers = (JArray)Host.Call(host.OpenSession(), "get-providers")["data"]["GARDELIX_CRYPTO_PROVIDERS"];
            Assert.Contains(providers, p => (string)p["PROVIDER_NAME"] == "Demo" && !(bool)p["IS_HARDWARE"]);
            Assert.Contains(providers, p => (string)p["PROVIDER_NAME"] == "CryptoPro_40");
        }

        [Fact]
        public void GetMacAddress_GivesTheInterfaceAddresses()
        {
            string mac = (string)Host.Call(host.OpenSession(), "get-mac-address")["data"]["GARDELIX_MAC_ADDRESS"];
            // Two-digit upper-case hex groups joined by colons, at least two groups; only the
            // start is anchored, so more text may follow.
            Assert.Matches("^[0-9A-F]{2}(:[0-9A-F]{2})+", mac);
        }
    }
}
