/*
 * Tests the host's self-update and its CA and CRL update commands against a local download server.
 * Each test instance copies the test binaries into a fresh temp folder that serves as the
 * installed program. PublishUpdate zips that folder plus an extra file into the server's folder
 * and returns the archive's hash, which UpdateTo puts into session options. The update test offers
 * a wrong hash, then the right one, and follows the download, the start-update call and a separate
 * update step until the folder is replaced. Log and WaitFor poll because these steps finish after
 * the call that starts them returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using GARDELIX;
using GARDELIX.CryptoProviders.Common;
using Ionic.Zip;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Self-update of a copy of the program in a folder of its own, the new version served by the
    /// bank's server stand-in.
    /// </summary>
    [Collection("host")]
    public class UpdateTests : IDisposable
    {
        private readonly Host host;
        private readonly BankServer bank = new BankServer();
        /// <summary>
        /// A GUID-named temp folder per test instance, so no two tests share an install.
        /// </summary>
        private readonly string app = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Saved so Dispose can undo the update test's change to the process-wide current
        /// directory.
        /// </summary>
        private readonly string cwd = Directory.GetCurrentDirectory();

        public UpdateTests(Host host)
        {
            this.host = host;
            string bin = Path.GetDirectoryName(typeof(UpdateTests).Assembly.Location);
            // Only top-level files are copied, so the folder holds the program files beside the
            // test assembly but none of its subfolders.
            foreach (var file in Directory.GetFiles(bin))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(cwd);
            bank.Dispose();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Up to 300 checks 100 ms apart, about 30 seconds. The final Assert evaluates the
            // condition once more, so one that turns true during the last sleep still passes.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Read while the host may write it: Mono enforces the sharing mode of the open.
        /// </summary>
        private string Log
        {
            get
            {
                string path = Path.Combine(app, "host.log");
                // Returning empty before the log exists lets WaitFor keep polling instead of
                // throwing.
                if (!File.Exists(path))
                    return "";
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The new version: the program's files and a folder with a file in it.
        /// </summary>
        private string PublishUpdate()
        {
            string zip = Path.Combine(bank.Folder, "update.zip");
            using (var archive = new ZipFile())
            {
                archive.AddDirectory(app);
                // The test later expects this file at update/notes.txt and then at notes.txt, not
                // under docs.
                archive.AddEntry("docs/notes.txt", "новая версия");
                archive.Save(zip);
            }
            // Hash of the archive's bytes as saved, the value the host must match.
            return Utils.ByteArrayToString(SHA256.Create().ComputeHash(File.ReadAllBytes(zip)));
        }

        private JObject UpdateTo(string hash) => new JObject { { "update_to", "01000001" }, { "url", bank.Url + "update.zip" }, { "hash", hash } };

        [Fact]
        public void StartUpdate_ReplacesTheProgramWithTheDownloadedVersion()
        {
            string hash = PublishUpdate();
            Directory.SetCurrentDirectory(app);
            // Sixty-four zeros have a hash's length but cannot match, so the host must log a
            // mismatch, in Russian or English, and leave no update folder.
            host.OpenSession(UpdateTo(new string('0', 64)));
            WaitFor(() => Log.Contains("несовпадение контрольной суммы") || Log.Contains("checksum mismatch"));
            Assert.False(Directory.Exists(Path.Combine(app, "update")));

            var session = host.OpenSession(UpdateTo(hash));
            // A new host process started once the manifest appears must report the offered version
            // as pending.
            WaitFor(() => File.Exists(Path.Combine(app, "update", "manifest.json")));
            using (var process = new HostProcess("", app))
                Assert.Equal("01000001", (string)process.Send(HostProcess.Request("pre-open-session"))["data"]["have_update"]);

            Assert.Equal("exit", (string)Host.Call(session, "start-update")["data"]["status"]);
            Assert.True(File.Exists(Path.Combine(app, "update", "notes.txt")));
            Assert.False(File.Exists(Path.Combine(app, "update", "update.zip")));
            // The update step it started waits for this process, the test runner, to end; it is
            // run here again for a process that has ended.
            Process.Start("pkill", "-f \"update/gardelix-nmh.exe update\"").WaitForExit();
            // A process that has already ended gives the update step an Id whose wait returns at
            // once.
            var ended = Process.Start("true");
            ended.WaitForExit();
            Directory.SetCurrentDirectory(cwd);

            var step = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(app, "update", "gardelix-nmh.exe")}\" update {ended.Id}") { WorkingDirectory = app, UseShellExecute = false });
            Assert.True(step.WaitForExit(30000));
            // The step must remove the update folder and leave the archive's file in the program
            // folder, after which no update is pending.
            WaitFor(() => !Directory.Exists(Path.Combine(app, "update")));
            Assert.Equal("новая версия", File.ReadAllText(Path.Combine(app, "notes.txt")));
            using (var process = new HostProcess("", app))
                Assert.Null((string)process.Send(HostProcess.Request("pre-open-session"))["data"]["have_update"]);
        }

        [Fact]
        public void UpdateCaAndCrl_RefuseWhatTheMakerDidNotSign()
        {
            var session = host.OpenSession();
            session.GenerateNewSessionToken();
            string signedData = new JObject { { "token", session.sessionToken }, { "CAs", new JArray() }, { "CRLs", new JArray() }, { "CRLs_zip", new JArray() } }.ToString();
            // Signed with a newly generated key, not the maker's, so both commands must report an
            // error.
            string signature = EllipticCurve.Ecdsa.sign(signedData, new EllipticCurve.PrivateKey()).toBase64();
            var request = new JObject { { "signedData", signedData }, { "signature", signature } };

            Assert.True((bool)Host.Call(session, "update-ca", request)["hasError"]);
            Assert.True((bool)Host.Call(session, "update-crl", request)["hasError"]);
            request["signature"] = "";
            Assert.True((bool)Host.Call(session, "update-crl", request)["hasError"]);
            // No refused request may leave CA values in the registry; a missing key counts as
            // empty.
            Assert.Empty(Registry.CurrentUser.OpenSubKey(@"Software\GARDELIX\CA")?.GetValueNames() ?? new string[0]);
        }
    }
}
