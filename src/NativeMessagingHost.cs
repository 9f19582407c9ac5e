/*
 * Runs the native messaging host for the browser. Main either performs an update or cleanup
 * command, or starts normal mode. In normal mode the startup thread owns a hidden BackForm and a
 * message loop, while a second thread reads length-prefixed JSON requests from standard input.
 * Each request is routed by sessionId to a BrowserSession, and the reply is written to standard
 * output with the same framing. Worker code reaches the UI thread through InvokeOnUIThread. The
 * static instance gives other code the TokenManager and an event that is signalled when the
 * process exits.
 */
using GARDELIX.Data;
using GARDELIX.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GARDELIX
{
	public class NativeMessagingHost
	{
		/// <summary>
		/// Скрытое окно UI-потока.
		/// </summary>
		static BackForm form = null;
		/// <summary>
		/// Set by the constructor on the worker thread. Until then getTokenManager returns null and
		/// setWaitHandle stores nothing.
		/// </summary>
		static private NativeMessagingHost instance = null;
		
		static void ExceptionHandler(object sender, UnhandledExceptionEventArgs args)
		{
			Exception e = (Exception)args.ExceptionObject;

			Shared.Log("Необработанное исключение : " + e.Message);
			Shared.Log(e);
			Shared.Log($"Программа завершается: {args.IsTerminating}");
		}

		/// <summary>
		/// Точка входа приложения.
		/// </summary>
		/// <param name="args">Аргументы - command-line параметры запуска.</param>
		[STAThread]
		public static void Main(string[] args)
		{
			Thread.CurrentThread.Name = "UI";

			AppDomain currentDomain = AppDomain.CurrentDomain;
			currentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHandler);
			// At process exit the registered event, if there is one, is signalled and then closed,
			// which releases anything waiting on it.
			currentDomain.ProcessExit += new EventHandler((s, e) =>
			{
				if (instance != null && instance.hEvent != null)
				{
					instance.hEvent.Set();
					instance.hEvent.Close();
				}
				Shared.Log("Процесс завершен");
			});

			try
			{
				Shared.Log($"Запускается плагин. Версия: {Shared.Version}. Аргументы: {{{String.Join(", ", args)}}}");

				// Exactly two arguments with a known command run that command and return without
				// starting the UI. The second argument must parse as an Int32, otherwise the catch
				// below logs the FormatException. Any other arguments fall through to the normal
				// start.
				if (args.Length == 2)
				{
					string command = args[0];
					string sId = args[1];
					switch (command)
					{
						case "update":
							UpdateManager.Update(Int32.Parse(sId));
							return;
						case "cleanup":
							UpdateManager.CleanUp(Int32.Parse(sId));
							return;
					}
				}
				Shared.Log("Штатный запуск");

				EventWaitHandle hCleanUpEvent;
				// If the named cleanup event already exists, the normal start blocks until it is
				// signalled.
				if (EventWaitHandle.TryOpenExisting(Shared.EVENT_CLEANUP, out hCleanUpEvent))
				{
					Shared.Log("Ожидаю завершения процесса очистки");
					hCleanUpEvent.WaitOne();
					Shared.Log("Ожидание завершено, продолжаю штатный запуск");
				}

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(true);
				form = new BackForm();
				// Showing and then hiding the form creates its window handle, which form.Invoke
				// needs. BackForm also hides itself whenever it is activated.
				form.SetBounds(0, 0, 1, 1);
				form.Show();
				form.Hide();
				LocalizableForm.SetLanguage(Language.RU);
				// The request loop runs on its own thread, while Application.Run keeps this STA
				// thread pumping messages for the form and for delegates sent through
				// InvokeOnUIThread.
				new Thread(ThreadStart).Start();
				Application.Run(form);
			}
			catch (Exception e)
			{
				Shared.Log(e);
			}
		}

		/// <summary>
		/// Запустить делегат в UI-треде
		/// </summary>
		/// <param name="d">Делегат</param>
		public static void InvokeOnUIThread(Delegate d)
		{
			// Blocks the caller until the delegate has run on the UI thread. The form is null
			// until Main creates it.
			form.Invoke(d);
		}

		static void ThreadStart()
		{
			new NativeMessagingHost().Run();
		}

		private EventWaitHandle hEvent = null;

		Dictionary<string, BrowserSession> sessions;
		TokenManager tokenManager;

		public NativeMessagingHost()
		{
			Thread.CurrentThread.Name = "main";
			instance = this;

			// не передается BackForm, так как менеджер живет дольше чем форма, поэтому каждый раз придется обновлять
			tokenManager = new TokenManager(null);
			sessions = new Dictionary<string, BrowserSession>();
			// Self-tests run on the worker thread before the first request is read.
			new SelfTests().DoTests();
		}

		public static TokenManager getTokenManager()
		{
			return instance == null ? null : instance.tokenManager;
		}

		internal static void setWaitHandle(EventWaitHandle waitHandle)
		{
			if (instance != null)
				instance.hEvent = waitHandle;
		}

		/// <summary>
		/// Запуск главного рабочего цикла приложения - чтение запроса из стандартного ввода, выполнение запроса с формированием результата и запись результата в стандартный вывод.
		/// </summary>
		public void Run()
		{
			string strRequest;
			JObject request;
			while ((request = Read()) != null)
			{
				try
				{
					strRequest = "";
					// Only a DeepClone copy is edited, with GARDELIX_CONTENT or signedData
					// replaced for the log. The request passed to ProcessMessage keeps its
					// original values.
					if (request.TryGetValue("data", out var data)
						&& ((JObject)data).TryGetValue("GARDELIX_CONTENT", out _))
					{
						JObject loggedRequest = (JObject)request.DeepClone();
						loggedRequest["data"]["GARDELIX_CONTENT"] = "<скрыто>";
						strRequest = JsonConvert.SerializeObject(loggedRequest, Formatting.Indented);
					}
					else if (request.TryGetValue("methodName", out var methodName) && (methodName.ToString() == "update-ca" || methodName.ToString() == "update-crl"))
                    {
						JObject loggedRequest = (JObject)request.DeepClone();
						loggedRequest["data"]["signedData"] = "<вырезано>";
						strRequest = JsonConvert.SerializeObject(loggedRequest, Formatting.Indented);
					}
					else
                    {
						strRequest = JsonConvert.SerializeObject(request, Formatting.Indented);
					}
					Shared.Log("<<< запрос\n" + strRequest);
					JObject response = ProcessMessage(request);
					Shared.Log(">>> ответ\n" + response.ToString(Formatting.Indented));
					Write(response);
					if (response != null)
					{
						if (response.TryGetValue("data", out var responseData))
						{
							// A reply whose data object has status "exit" is still sent, then ends
							// the loop and shuts the process down.
							if ((responseData is JObject) && "exit".Equals(responseData.Value<string>("status")))
							{
								break;
							}
						}
					}
				}
				catch (Exception e)
				{
					// A failed request gets a reply with an "error" property, and the loop moves
					// on to the next request.
					Shared.Log(e);
					Write(new JObject { new JProperty("error", e.ToString()) });
				}
			}
			Shared.Log("Завершен цикл обработки запросов. Программа завершается.");
			tokenManager.Stop();
			try
			{
				// Application.Exit has to run on the UI thread to end Application.Run. A failure
				// here is ignored because Environment.Exit below ends the process anyway.
				NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() =>
				{ Application.Exit(); }));
			}
			catch
			{
			}
			System.Environment.Exit(0);
		}

		public JObject ProcessMessage(JObject data)
		{
			JToken requestSessionId = data["sessionId"];
			if (requestSessionId == null)
				throw new Exception("sessionId == null");
			JToken requestHostUri = data["hostUri"];
			if (requestHostUri == null)
				throw new Exception("hostUri == null");

			string sessionId = requestSessionId.Value<string>();
			string hostUri = requestHostUri.Value<string>();

			BrowserSession session;
			// Sessions are created on first use and kept for the life of the process. hostUri is
			// recorded only when a session is created, so a later hostUri under the same sessionId
			// is not applied.
			if (!sessions.TryGetValue(sessionId, out session))
			{
				session = new BrowserSession(sessionId);
				session.hostUri = hostUri;
				sessions.Add(sessionId, session);
			}

			return session.processMessage(data);
		}

		/// <summary>
		/// Прочитать запрос из стандартного ввода
		/// </summary>
		/// <returns>Запрос или null, если его не удалось прочитать</returns>
		public static JObject Read()
		{

			Stream stdin = Console.OpenStandardInput();
			byte[] header = new byte[4];
			int headerRead = 0;
			// Stdin may return fewer bytes than requested, so the 4-byte length prefix is read in
			// a loop. If input ends before 4 bytes arrive, the method returns null, which ends
			// Run.
			while (headerRead < 4) /* read "length" */
			{
				int n = stdin.Read(header, headerRead, 4 - headerRead);
				if (n <= 0)
					break;
				headerRead += n;
			}
			if (headerRead < 4)
				return null;

			// BitConverter uses the machine byte order. On a little-endian machine the header
			// bytes 10 00 00 00 give a length of 16.
			Int32 length = BitConverter.ToInt32(header, 0);
			if (length < 0)
			{
				Shared.Log($"Некорректная длина запроса из браузера: {length}");
				return null;
			}
			byte[] bytes;
			using (BinaryReader reader = new BinaryReader(stdin))
			using (MemoryStream ms = new MemoryStream())
			{
				byte[] buffer = new byte[4096];
				int remaining = length;
				// Reads the body in chunks of up to 4096 bytes until length bytes have arrived. If
				// input ends early, the shorter buffer is parsed anyway, and a parse failure
				// returns null.
				while (remaining > 0)
				{
					int n = reader.Read(buffer, 0, Math.Min(buffer.Length, remaining));
					if (n <= 0)
						break;
					ms.Write(buffer, 0, n);
					remaining -= n;
				}
				bytes = ms.ToArray();
			}
			try
			{
				string strRequest = Encoding.UTF8.GetString(bytes);
				return JsonConvert.DeserializeObject<JObject>(strRequest);
			}
			catch (Exception e)
			{
				Shared.Log("При чтении запроса из браузера возникла ошибка");
				Shared.Log(e);
				return null;
			}
		}

		/// <summary>
		/// Записать ответ в стандартный вывод
		/// </summary>
		/// <param name="data">Ответ</param>
		public static void Write(JObject data)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(data.ToString(Formatting.None));
			Stream stdout = Console.OpenStandardOutput();
			// Writes the length least significant byte first, so a 300-byte reply is prefixed by
			// 2C 01 00 00. The flush at the end passes the message on without waiting for more
			// output.
			stdout.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
			stdout.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
			stdout.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
			stdout.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
			stdout.Write(bytes, 0, bytes.Length);
			stdout.Flush();
		}
	}
}
