/*
 * Tests asynchronous batch signing against a local bank server that a python3 script runs over a
 * fresh temporary folder. Each test writes batch documents and their files into that folder with
 * Put, starts "sign-async" with Batch, answers one preview dialog per document, then polls the
 * JSONL files that appear under the batch folder for the posted signatures or cancellations. A new
 * BankServer is made for each test instance and killed in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GARDELIX;
using GARDELIX.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The bank's server of stubs/, on 127.0.0.1, serving a folder of batches.
    /// </summary>
    public sealed class BankServer : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// A new directory named by a GUID is created during field initialisation, so each server
        /// instance serves its own empty folder.
        /// </summary>
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        public readonly string Url;

        public BankServer()
        {
            string script = Path.Combine(Path.GetDirectoryName(typeof(BankServer).Assembly.Location), "bank_server.py");
            // The script path and the folder are quoted so that paths with spaces stay single
            // arguments; stdout is redirected only so that the next line can read what the script
            // prints.
            process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" \"{Folder}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the script prints its first line, which is taken as the port, so the
            // server is listening before any test uses Url.
            Url = "http://127.0.0.1:" + process.StandardOutput.ReadLine() + "/";
        }

        public void Put(string path, string text)
        {
            // Creates the parent directories first, so nested names such as "b1/files/f1" can be
            // written directly.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, path)));
            File.WriteAllText(Path.Combine(Folder, path), text);
        }

        /// <summary>
        /// The records of a batch, once there are that many.
        /// </summary>
        public JObject[] Records(string batch, string name, int count)
        {
            // Polls up to 300 times, 100 ms apart (about 30 s), and returns every line parsed as
            // JSON once at least count lines exist, so extra records are returned too.
            string file = Path.Combine(Folder, batch, name);
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                var lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
                if (lines.Length >= count)
                    return lines.Select(JObject.Parse).ToArray();
            }
            throw new TimeoutException(name);
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    /// <summary>
    /// The collection makes every test receive the one shared Host fixture through the constructor.
    /// </summary>
    [Collection("host")]
    public class AsyncSignTests : IDisposable
    {
        private readonly Host host;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test starts its own server and
        /// folder.
        /// </summary>
        private readonly BankServer bank = new BankServer();

        public AsyncSignTests(Host host)
        {
            this.host = host;
        }

        public void Dispose() => bank.Dispose();

        /// <summary>
        /// GARDELIX_DOCUMENT_COUNT must match the documents the tests put under the batch, named 0
        /// to count-1; every URL is the server base plus an endpoint name ending in "?".
        /// </summary>
        private JObject Batch(string id, int count) => new JObject
        {
            { "GARDELIX_BATCH_ID", id }, { "GARDELIX_DOCUMENT_COUNT", count }, { "GARDELIX_SHOW_SIGN_DIALOG", true },
            { "GARDELIX_GET_URL", bank.Url + "get?" }, { "GARDELIX_FILE_URL", bank.Url + "file?" },
            { "GARDELIX_PUT_URL", bank.Url + "put?" }, { "GARDELIX_CANCEL_URL", bank.Url + "cancel?" }
        };

        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// The Base64 SHA-1 of the UTF-8 text, which the assertions expect as the Demo signature of
        /// that text.
        /// </summary>
        private static string Sha1(string text) => Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(text)));

        [Fact]
        public void SignAsync_SignsEachDocumentAndPostsTheSignatures()
        {
            // Makes a finalized Demo key and loads it in a session of its own, so sign-async runs
            // with a loaded key.
            var session = DemoKeys.Load(host, DemoKeys.Finalized(host.OpenSession(DemoKeys.Policy)));
            // Document 0 has only content, document 1 has only files, and document 2 has both, so
            // each branch is covered.
            bank.Put("b1/0", new JObject { { "GARDELIX_CONTENT", Base64("первый") } }.ToString());
            bank.Put("b1/1", new JObject { { "GARDELIX_FILES", new JArray(
                new JObject { { "FILE_ID", "f1" }, { "FILE_NAME", "a.txt" } }, new JObject { { "FILE_ID", "f2" }, { "FILE_NAME", "b.txt" } }) } }.ToString());
            bank.Put("b1/2", new JObject { { "GARDELIX_CONTENT", Base64("третий") }, { "GARDELIX_FILES", new JArray(new JObject { { "FILE_ID", "f3" }, { "FILE_NAME", "c.txt" } }) } }.ToString());
            // A file's contents sit under files/<FILE_ID> in the batch folder.
            bank.Put("b1/files/f1", "файл 1");
            bank.Put("b1/files/f2", "файл 2");
            bank.Put("b1/files/f3", "файл 3");

            // sign-async replies at once without hasError, and the previews appear later, one per
            // document, so three presses follow.
            Assert.False(Host.Call(session, "sign-async", Batch("b1", 3)).ContainsKey("hasError"));
            for (int i = 0; i < 3; i++)
                Host.Answer<PreviewForm>(Host.Press);

            var signatures = bank.Records("b1", "signatures.jsonl", 3);
            Assert.Equal(Sha1("первый"), (string)signatures[0]["GARDELIX_SIGNATURE"]);
            // The file signatures come as a JSON string inside the record, so they are parsed a
            // second time and looked up by FILE_ID.
            var files = JObject.Parse((string)signatures[1]["GARDELIX_FILE_SIGNATURES"]);
            Assert.Equal(Sha1("файл 2"), (string)files["f2"]);
            Assert.Equal(Sha1("третий"), (string)signatures[2]["GARDELIX_SIGNATURE"]);
            Assert.Equal(Sha1("файл 3"), (string)JObject.Parse((string)signatures[2]["GARDELIX_FILE_SIGNATURES"])["f3"]);
        }

        [Fact]
        public void SignAsync_ReportsARefusalOrAFailedDocumentAndGoesOn()
        {
            var session = DemoKeys.Load(host, DemoKeys.Finalized(host.OpenSession(DemoKeys.Policy)));
            // The document is plain text rather than JSON; the preview is refused before anything
            // is signed.
            bank.Put("b2/0", "текст документа");
            Host.Call(session, "sign-async", Batch("b2", 1));
            Host.Answer<PreviewForm>(Host.Refuse);
            // A refused preview is reported to the cancel endpoint with error code "2".
            Assert.Equal("2", (string)bank.Records("b2", "cancelled.jsonl", 1)[0]["GARDELIX_ERROR_CODE"]);

            // This batch has no document put and a cancel URL with an endpoint name the server
            // does not serve; the test requires only that the next batch still runs.
            var unreported = Batch("unreported", 1);
            unreported["GARDELIX_CANCEL_URL"] = bank.Url + "nowhere?";
            Host.Call(session, "sign-async", unreported);
            // The file id has no files/absent entry, so fetching it fails and the document is
            // cancelled with code "3".
            bank.Put("b3/0", new JObject { { "GARDELIX_FILES", new JArray(new JObject { { "FILE_ID", "absent" }, { "FILE_NAME", "a.txt" } }) } }.ToString());
            Host.Call(session, "sign-async", Batch("b3", 1));
            Assert.Equal("3", (string)bank.Records("b3", "cancelled.jsonl", 1)[0]["GARDELIX_ERROR_CODE"]);

            Host.Call(session, "sign-async", Batch("missing", 1));
            // A batch with no documents at all is also cancelled with code "3".
            Assert.Equal("3", (string)bank.Records("missing", "cancelled.jsonl", 1)[0]["GARDELIX_ERROR_CODE"]);
            // After the failures, get-info must still answer without error.
            Assert.False(Host.Call(session, "get-info").ContainsKey("hasError"));
        }
    }
}
