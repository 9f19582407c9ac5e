/*
 * Tests the per-user exchange folder: set-1c-path opens a folder dialog whose answer SetPath
 * supplies through the GARDELIX_FOLDER environment variable, get-1c-path reads the stored path
 * back in any session, and write-1c-file and read-1c-file use fixed file names in that folder.
 * Each test instance has its own user id and temporary folder.
 */
using System;
using System.IO;
using System.Text;
using GARDELIX;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The 1C exchange folder of a user, chosen in the folder dialog of the Windows stand-in.
    /// </summary>
    [Collection("host")]
    public class ExchangeTests
    {
        private readonly Host host;
        private readonly string userId = Guid.NewGuid().ToString();
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public ExchangeTests(Host host)
        {
            this.host = host;
        }

        private JObject User(JObject data = null)
        {
            data = data ?? new JObject();
            data["GARDELIX_USER_ID"] = userId;
            return data;
        }

        private string SetPath(BrowserSession session, string typed)
        {
            // The dialog takes its answer from this variable; null acts as a refusal when no
            // folder is set, and as OK on the set folder otherwise.
            Environment.SetEnvironmentVariable("GARDELIX_FOLDER", typed);
            try
            {
                var reply = Host.Call(session, "set-1c-path", User());
                // Returns the error message when the reply has hasError, otherwise the chosen
                // PATH.
                return (string)reply["data"][reply.ContainsKey("hasError") ? "message" : "PATH"];
            }
            finally
            {
                // Cleared in finally so later calls never see a stale folder.
                Environment.SetEnvironmentVariable("GARDELIX_FOLDER", null);
            }
        }

        [Fact]
        public void Set1CPath_IsKeptForTheUser()
        {
            var session = host.OpenSession();
            // A user with no folder set gets empty data.
            Assert.False(Host.Call(session, "get-1c-path", User())["data"].HasValues);
            Assert.Equal("Пользователь отказался от выбора каталога", SetPath(session, null));

            Assert.Equal(folder, SetPath(session, folder));
            Assert.Equal(folder, (string)Host.Call(host.OpenSession(), "get-1c-path", User())["data"]["PATH"]);
            // The dialog opens on the folder already set, and OK keeps it.
            Assert.Equal(folder, SetPath(session, null));
        }

        [Fact]
        public void Write1CFile_And_Read1CFile_UseTheFolder()
        {
            var session = host.OpenSession();
            // Reading before any folder is set gives an error.
            Assert.True(Host.Call(session, "read-1c-file", User()).ContainsKey("hasError"));
            SetPath(session, folder);

            Host.Call(session, "write-1c-file", User(new JObject { { "DATA", Convert.ToBase64String(Encoding.UTF8.GetBytes("в 1С")) } }));
            // write-1c-file decodes DATA and writes it as kl_to_1c.txt.
            Assert.Equal("в 1С", File.ReadAllText(Path.Combine(folder, "kl_to_1c.txt")));

            // With no 1c_to_kl.txt present, DATA is empty; after the file is written, its UTF-8
            // contents come back in Base64.
            Assert.Equal("", (string)Host.Call(session, "read-1c-file", User())["data"]["DATA"]);
            File.WriteAllText(Path.Combine(folder, "1c_to_kl.txt"), "из 1С");
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("из 1С")), (string)Host.Call(session, "read-1c-file", User())["data"]["DATA"]);
        }
    }
}
