using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GARDELIX;
using GARDELIX.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// The host as Main sets it up, in this process: the hidden BackForm on an STA thread that runs
    /// the message loop, and the NativeMessagingHost with its token manager. Sessions are opened
    /// behind the open-session signature check, with BrowserSession.OpenSession.
    /// </summary>
    public class Host : IDisposable
    {
        private readonly List<BrowserSession> sessions = new List<BrowserSession>();
        private readonly Thread ui;

        public Host()
        {
            SoftToken.InitTokens();
            var ready = new ManualResetEventSlim();
            ui = new Thread(() =>
            {
                var form = new BackForm();
                typeof(NativeMessagingHost).GetField("form", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, form);
                form.SetBounds(0, 0, 1, 1);
                form.Show();
                form.Hide();
                ready.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();
            LocalizableForm.SetLanguage(LocalizableForm.Language.RU);
            var main = new Thread(() => new NativeMessagingHost());
            main.Start();
            main.Join();
            // Tokens are plugged once the monitor has made its first scan of the bus.
            var monitor = (GARDELIX.Tokens.MonitorThread)typeof(GARDELIX.Tokens.TokenManager).GetField("monitor", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(NativeMessagingHost.getTokenManager());
            while (!monitor.ready)
                Thread.Sleep(100);
        }

        public BrowserSession OpenSession(JObject config = null)
        {
            var session = new BrowserSession("test-" + sessions.Count);
            session.hostUri = "http://127.0.0.1/";
            session.OpenSession(config ?? new JObject());
            sessions.Add(session);
            return session;
        }

        /// <summary>
        /// The reply of the session to one request.
        /// </summary>
        public static JObject Call(BrowserSession session, string method, JObject data = null)
        {
            return session.processMessage(new JObject
            {
                { "sessionId", session.id }, { "hostUri", session.hostUri }, { "methodName", method },
                { "requestId", "r1" }, { "data", data ?? new JObject() }
            });
        }

        /// <summary>
        /// The request on another thread, so that the test can answer its dialogs.
        /// </summary>
        public static Task<JObject> Start(BrowserSession session, string method, JObject data = null)
        {
            return Task.Run(() => Call(session, method, data));
        }

        private static readonly List<Form> answered = new List<Form>();

        /// <summary>
        /// Waits for a dialog of type T that is not answered yet and runs answer on it on the UI
        /// thread, as the user would.
        /// </summary>
        public static void Answer<T>(Action<T> answer) where T : Form
        {
            for (int i = 0; i < 300; i++)
            {
                T form = null;
                NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() => form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && !answered.Contains(f))));
                if (form != null)
                {
                    answered.Add(form);
                    NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() => answer(form)));
                    return;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no " + typeof(T).Name);
        }

        public static void Press(Form form) => form.AcceptButton.PerformClick();

        public static void Refuse(Form form) => form.CancelButton.PerformClick();

        /// <summary>
        /// Presses the button that closes the dialog with that result.
        /// </summary>
        public static void Click(Form form, DialogResult result) => Fields(form).OfType<Button>().First(b => b.DialogResult == result).PerformClick();

        /// <summary>
        /// Selects the entry of the dialog's list and presses OK.
        /// </summary>
        public static void Choose(Form form, int index)
        {
            Fields(form).OfType<ListBox>().First().SelectedIndex = index;
            Press(form);
        }

        /// <summary>
        /// Types the password into each field of the password dialog and presses Continue.
        /// </summary>
        public static void Type(PasswordForm form, string password)
        {
            foreach (var edit in Fields(form).OfType<PasswordEdit>().Where(e => e.Visible))
            {
                foreach (char c in password)
                    edit.Password.Append((byte)c);
                edit.OnChange?.Invoke(edit, EventArgs.Empty);
            }
            Press(form);
        }

        private static IEnumerable<Control> Fields(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var grandchild in Fields(child))
                    yield return grandchild;
            }
        }

        public static string Data(string name) => File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "data", name));

        public void Dispose()
        {
            foreach (var session in sessions)
                session.asyncSignJob.Stop();
            // Password buffers that are already garbage are wiped now, while the random source of
            // their finalizer still works; under Mono it has failed towards the end of a run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            NativeMessagingHost.getTokenManager().Stop();
            NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(Application.ExitThread));
            ui.Join();
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }

    /// <summary>
    /// The program itself, started as the browser starts it: requests framed on its stdin,
    /// replies framed on its stdout.
    /// </summary>
    public sealed class HostProcess : IDisposable
    {
        private readonly Process process;

        public HostProcess(string args = "", string dir = null)
        {
            dir = dir ?? Path.GetDirectoryName(typeof(HostProcess).Assembly.Location);
            string exe = Path.Combine(dir, "gardelix-nmh.exe");
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = dir
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(info);
        }

        public JToken Send(JObject request)
        {
            byte[] body = Encoding.UTF8.GetBytes(request.ToString());
            Stream stdin = process.StandardInput.BaseStream;
            stdin.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stdin.Write(body, 0, body.Length);
            stdin.Flush();
            Stream stdout = process.StandardOutput.BaseStream;
            byte[] reply = new byte[BitConverter.ToInt32(ReadExactly(stdout, 4), 0)];
            return JToken.Parse(Encoding.UTF8.GetString(ReadExactly(stdout, reply.Length)));
        }

        public static JObject Request(string method, JObject data = null) => new JObject
        {
            { "sessionId", "e2e" }, { "hostUri", "http://127.0.0.1/" }, { "methodName", method }, { "requestId", method }, { "data", data ?? new JObject() }
        };

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    throw new EndOfStreamException();
            return buffer;
        }

        /// <summary>
        /// Closes stdin and tells whether the host ended.
        /// </summary>
        public bool Close()
        {
            process.StandardInput.Close();
            return process.WaitForExit(30000);
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
        }
    }
}
