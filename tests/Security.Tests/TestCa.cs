using System;
using System.Diagnostics;
using System.IO;

namespace Security.Tests
{
    /// <summary>
    /// A certification authority of the tests, with the openssl command: it issues certificates
    /// for requests and verifies CMS signatures.
    /// </summary>
    public sealed class TestCa
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public TestCa()
        {
            Openssl("req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -keyout ca.key -out ca.pem -days 3650 -subj /CN=Test-CA");
        }

        private int Openssl(string args)
        {
            var process = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true });
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        private string Temp(string text = null)
        {
            string name = Path.Combine(folder, Guid.NewGuid().ToString());
            if (text != null)
                File.WriteAllText(name, text);
            return name;
        }

        /// <summary>
        /// A certificate (PEM) for the request (PEM), with the request's subject and key.
        /// </summary>
        public string Issue(string requestPem)
        {
            string certificate = Temp();
            Openssl($"x509 -req -in {Temp(requestPem)} -CA ca.pem -CAkey ca.key -set_serial {DateTime.Now.Ticks} -days 365 -out {certificate}");
            return File.ReadAllText(certificate);
        }

        /// <summary>
        /// The subject of a request (PEM), one attribute per line as openssl prints it.
        /// </summary>
        public string Subject(string requestPem)
        {
            string output = Temp();
            Openssl($"req -in {Temp(requestPem)} -noout -subject -nameopt multiline,utf8,-esc_msb -out {output}");
            return File.ReadAllText(output);
        }

        /// <summary>
        /// Whether the detached CMS signature (DER) of the content verifies against a certificate
        /// this authority issued.
        /// </summary>
        public bool Verifies(byte[] signature, byte[] content)
        {
            string cms = Temp(), data = Temp();
            File.WriteAllBytes(cms, signature);
            File.WriteAllBytes(data, content);
            return Openssl($"cms -verify -binary -inform DER -in {cms} -content {data} -CAfile ca.pem -purpose any -out /dev/null") == 0;
        }
    }
}
