/*
 * Provides static helpers and process-wide state for the host. These cover localized error
 * strings, typed lookups into a JSON configuration, the MAC address of the interface used to reach
 * a server, file logging, ECDSA checks of signed strings against embedded public keys, and a
 * four-letter system-parameter string. The static constructor runs first: it derives Version from
 * the assembly, reads the downloaded update's version and decodes the key strings into publicKeys.
 * scanNetworkInterfaces fills physicalAddresses, allMACList and cachedAddress, and GetMac reuses
 * them. Every log write goes through a single lock.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders;
using Newtonsoft.Json.Linq;
using GARDELIX.Passwords;
using GARDELIX.Tokens;
using GARDELIX.CryptoProviders.CryptoPro;

namespace GARDELIX
{
    internal class Shared
    {
        public const string RegKeyPath = @"Software\GARDELIX";
        public const string RegWeakPwdFormDisabledUntil = @"WeakPwdFormDisabledUntil";
        public const string EVENT_CLEANUP = "gardelix-plugin cleanup event";
        public static string strRutokenDriverVersion = "";
        internal enum Ids
        {
            ID_USER_TIMEOUT = 0,
            ID_USER_REFUSED_TO_SIGN,
            ID_EXCEPTION
        }
        internal enum I
        {
            ERR_USER_TIMEOUT = 0,
            ERR_USER_REFUSED_TO_SELECT,
            ERR_USER_REFUSED_TO_SIGN,
            ERR_USER_REFUSED_PASSWORD
        }
        public static readonly MaskedBuffer mbTokenIsBlocked = new MaskedBuffer();
        /// <summary>
        /// The outer key is the language and the inner key is the message id; only RU and EN
        /// entries exist.
        /// </summary>
        public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
        {
            {
                Language.RU,
                new Dictionary<I, string>
                {
                    { I.ERR_USER_TIMEOUT, "Тайм-аут ожидания действий пользователя" },
                    { I.ERR_USER_REFUSED_TO_SELECT, "Пользователь отказался от выбора" },
                    { I.ERR_USER_REFUSED_TO_SIGN, "Пользователь отказался от подписания документа" },
                    { I.ERR_USER_REFUSED_PASSWORD, "Пользователь отказался от ввода пароля" }
                }
            },
            {
                Language.EN,
                new Dictionary<I, string>
                {
                    { I.ERR_USER_TIMEOUT, "Timeout waiting for user action" },
                    { I.ERR_USER_REFUSED_TO_SELECT, "The user has declined the choice" },
                    { I.ERR_USER_REFUSED_TO_SIGN, "The user refused to sign the document" },
                    { I.ERR_USER_REFUSED_PASSWORD, "The user refused to enter the password" }
                }
            }
        };

        /// <summary>
        /// LocalizableForm.language must be RU or EN here. With NO_LANGUAGE the outer dictionary
        /// has no entry, and the indexer throws KeyNotFoundException. UpdateManager's LS maps
        /// NO_LANGUAGE to RU instead.
        /// </summary>
        public static string LS(I id)
        {
            return strings[LocalizableForm.language][id];
        }

        public const string STR_METADATA_IMPORT_REQUIRED = "Неизвестный ключ";
        public const string DLL_JACARTA2 = "jcPKCS11-2.dll";
        public const string DLL_RUTOKEN2 = "rtPKCS11ECP.dll";
        public const int GARDELIX_PASSWORD_CACHE_TIMEOUT = 300000;

        public readonly static string Version;
        public static string UpdateVersion;

        public static readonly List<byte[]> publicKeys;

        /// <summary>
        /// Base64 text of the verification keys; the static constructor decodes it, and ECDSAVerify
        /// parses the bytes as DER.
        /// </summary>
        private static readonly string[] strKeys = new string[] {
            "MFYwEAYHKoZIzj0CAQYFK4EEAAoDQgAEl+X+qLqApEr8GdUHV90SzWEho3gaaR1gTsgblL2PhnxL" +
                "TymUb7nYEGV0p/tpMl5X6WmXgm40XSXNvC0NGqzrcQ==",
            "MFYwEAYHKoZIzj0CAQYFK4EEAAoDQgAEIAwjZM8Gvwh74LUvcZoV4spnsIUWLDCoazqMcDqDPEj3" +
                "+oG4ZMw3C1bE9YTLrs+C7EQhloujmlZc+NZovutJ0g=="
        };

        public static readonly string strDefaultCertificateTemplate = "1.2.643.2.2.46.0.8";

        static Shared()
        {
            System.Version assemblyVersion = typeof(Shared).Assembly.GetName().Version;
            Version = string.Format("{0:D2}{1:D2}{2:D2}{3:D2}", assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build, assemblyVersion.Revision);
            try
            {
                // GetUploadedVersion returns null when no update folder exists, and UpdateVersion
                // keeps that null. It throws when the folder has no readable manifest, and the
                // catch then falls back to the running Version.
                UpdateVersion = UpdateManager.GetUploadedVersion();
            }
            catch
            {
                UpdateVersion = Version;
            }
            publicKeys = new List<byte[]>();
            foreach (string key in strKeys)
                publicKeys.Add(Convert.FromBase64String(key));
        }

        /// <summary>
        /// Replaces the whole configuration at once, and the Get* readers see it from their next
        /// call. With null, ContainsKey throws inside their try blocks and every read returns its
        /// default.
        /// </summary>
        public static void SetConfiguration(JObject config)
        {
            Shared.config = config;
        }

        private static JObject config = new JObject();

        public static string GetConfigString(string param, string defaultValue = null)
        {
            try
            {
                if(config.ContainsKey(param))
                    return config.Value<String>(param);
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Returns defaultValue when the key is absent or conversion throws: a JSON string "12"
        /// yields 12, while "abc" falls through to the default.
        /// </summary>
        public static int GetConfigInt(string param, int defaultValue = 0)
        {
            try
            {
                if (config.ContainsKey(param))
                    return config.Value<int>(param);
            }
            catch { }
            return defaultValue;
        }

        public static bool GetConfigBool(string param, bool defaultValue = false)
        {
            try
            {
                if (config.ContainsKey(param))
                    return config.Value<bool>(param);
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// scanNetworkInterfaces fills these three: physicalAddresses maps each non-loopback IP
        /// string to its adapter's MAC, allMACList joins the distinct non-empty MACs with commas,
        /// and cachedAddress is the MAC that GetMac hands back on cached calls.
        /// </summary>
        public static string cachedAddress = null;
        public static string allMACList = null;
        public static Dictionary<string, string> physicalAddresses = null;

        public static void scanNetworkInterfaces()
        {
            physicalAddresses = new Dictionary<string, string>();

            System.Collections.Generic.List<string> macs = new System.Collections.Generic.List<string>();
            System.Net.NetworkInformation.NetworkInterface[] nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            System.Text.StringBuilder macList = new System.Text.StringBuilder();
            foreach (System.Net.NetworkInformation.NetworkInterface adapter in nics)
            {
                System.Net.NetworkInformation.UnicastIPAddressInformationCollection unicastAddresses = adapter.GetIPProperties().UnicastAddresses;
                // BitConverter writes dash-separated hex, such as 00-1A-2B-3C-4D-5E, which becomes
                // 00:1A:2B:3C:4D:5E. An adapter with no hardware address yields an empty string.
                String mac = BitConverter.ToString(adapter.GetPhysicalAddress().GetAddressBytes()).Replace("-", ":");
                

                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in unicastAddresses)
                {
                    string address = ip.Address.ToString();
                    // Only the IPv4 and IPv6 loopback literals are skipped; every other address of
                    // the adapter maps to this MAC.
                    if (address.Equals("127.0.0.1") || address.Equals("::1"))
                    {
                        continue;
                    }
                    // The first adapter to report an address keeps it, and later duplicates are
                    // ignored instead of making Add throw.
                    if (!physicalAddresses.ContainsKey(address))
                    {
                        physicalAddresses.Add(address, mac);
                    }
                }

                if (mac.Length > 0)
                {
                    if (!macs.Contains(mac))
                        macs.Add(mac);
                }
            }
            foreach (string mac in macs)
            {
                if (macList.Length > 0)
                    macList.Append(",");
                macList.Append(mac);
            }

            allMACList = macList.ToString();
            // With exactly one distinct MAC it is cached at once, though GetMac may overwrite
            // cachedAddress after resolving the active interface.
            if (macs.Count == 1)
            {
                cachedAddress = macs[0];
                Log("cachedAddress is " + cachedAddress);
            }
            Log("allMACList: " + allMACList);
        }

        private static string GetActiveInterfaceAddress(string hostUri)
        {
            string serverUri = hostUri;
            if (serverUri == null || hostUri.StartsWith("file://") || hostUri.StartsWith("http://localhost"))
                serverUri = "https://www.yandex.ru";
            try
            {
                // Only the first DNS result is tried. The port comes from the URI, so an https URI
                // without an explicit port uses 443.
                System.Net.IPAddress serverAddress = System.Net.Dns.GetHostAddresses(new Uri(serverUri).Host)[0];
                int serverPort = new Uri(serverUri).Port;

                System.Net.Sockets.TcpClient socket = new System.Net.Sockets.TcpClient();
                socket.Client.Connect(serverAddress, serverPort);

                while (!socket.Connected)
                {
                    // must wait until it connects
                    System.Threading.Thread.Sleep(100);
                }

                System.Net.IPAddress localInterface = ((System.Net.IPEndPoint)socket.Client.LocalEndPoint).Address;
                socket.Client.Disconnect(false);
                socket.Close();
                return localInterface.ToString();
            }
            catch (Exception e)
            {
                Shared.Log(e);
                // Any failure, such as DNS, connection or URI parsing, returns "::1".
                // scanNetworkInterfaces never stores that address, so GetMac falls back to
                // allMACList.
                return "::1";
            }
        }
        /// <summary>
        /// The first call, while allMACList is still null, scans the adapters. It caches the MAC of
        /// the interface that reaches hostUri, or the whole comma list when that address isn't
        /// mapped. Later cached calls return that value without touching the network, even for a
        /// different hostUri. With cached=false the route lookup is repeated each time, against the
        /// adapter scan taken earlier.
        /// </summary>
        public static string GetMac(string hostUri, bool cached = true)
        {
            if (allMACList == null)
            {
                scanNetworkInterfaces();

                string localAddress = GetActiveInterfaceAddress(hostUri);
                String mac;
                if (physicalAddresses.TryGetValue(localAddress, out mac))
                    cachedAddress = mac;
                else
                    cachedAddress = allMACList;
            }

            if (cached)
                return cachedAddress;
            else
            {
                string localAddress = GetActiveInterfaceAddress(hostUri);
                String mac;
                if (physicalAddresses.TryGetValue(localAddress, out mac))
                    return mac;
                else
                    return allMACList;
            }
        }



        static string addresses(System.Net.NetworkInformation.UnicastIPAddressInformationCollection collection)
        {
            string s = "";
            foreach (System.Net.NetworkInformation.UnicastIPAddressInformation a in collection)
                s = (s.Length == 0 ? "(" : s + ", ") + a.Address?.ToString();
            return s + ")";
        }

        #region logging
        static Stream CreateFile (string path)
        {
            // Append mode creates the file or adds to its end. FileShare.ReadWrite lets other
            // processes keep the same file open for reading or writing at the same time.
            return new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        }

        private static object loggerLock = new object();
        /// <summary>
        /// The lock serializes writers within this process only. Each line carries a timestamp, the
        /// process id and the prefix. The file sits in the current working directory rather than
        /// the application folder, so a change of working directory moves the log.
        /// </summary>
        public static void Log(string prefix, string what)
        {
            lock (loggerLock)
            {
                String s = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}\n", DateTime.Now, Process.GetCurrentProcess().Id, prefix, what);
                using (StreamWriter sw = new StreamWriter(CreateFile(Directory.GetCurrentDirectory() + "\\host.log")))
                    sw.Write(s);
            }
        }
        /// <summary>
        /// The prefix is the thread name when one is set, such as "UpdateDownloader", and otherwise
        /// "systemThread-" followed by the managed thread id.
        /// </summary>
        public static void Log(string what)
        {
            string prefix = System.Threading.Thread.CurrentThread.Name != null && System.Threading.Thread.CurrentThread.Name.Length > 0
                ? System.Threading.Thread.CurrentThread.Name
                : string.Format("systemThread-{0}", System.Threading.Thread.CurrentThread.ManagedThreadId);
            Log(prefix, what);
        }
        /// <summary>
        /// Walks the InnerException chain from the outermost exception inward, writing type,
        /// message and stack trace for each, with "caused by:" between levels.
        /// </summary>
        public static void Log(string prefix, Exception e)
        {
            while (e != null)
            {
                Log(prefix, "EXCEPTION " + e.GetType().FullName + ": " + e.Message);
                Log(prefix, e.StackTrace);
                e = e.InnerException;
                if (e != null)
                    Log(prefix, "caused by:");
            }
        }
        public static void Log(Exception e)
        {
            string prefix = System.Threading.Thread.CurrentThread.Name != null && System.Threading.Thread.CurrentThread.Name.Length > 0
                ? System.Threading.Thread.CurrentThread.Name
                : string.Format("systemThread-{0}", System.Threading.Thread.CurrentThread.ManagedThreadId);
            Log(prefix, e);
        }
        #endregion
        /// <summary>
        /// ["a", "b"] gives "{a, b}", an empty list gives "{}" and null gives null.
        /// </summary>
        public static string List2Str(List<string> strings)
        {
            if (strings == null)
                return null;
            StringBuilder sb = new StringBuilder();
            foreach (var s in strings)
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(s);
            }
            return sb.Insert(0, "{").Append("}").ToString();
        }

        private static bool ECDSAVerify(byte[] key, byte[] signature, byte[] data)
        {
            var publicKey = EllipticCurve.PublicKey.fromDer(key);
            var sig = EllipticCurve.Signature.fromDer(signature);
            // The bytes are turned back into an ASCII string for the verifier, so any character
            // outside ASCII has already become '?' by the time it is checked.
            return EllipticCurve.Ecdsa.verify(Encoding.ASCII.GetString(data), sig, publicKey);
        }

        /// <summary>
        /// Returns true as soon as any embedded key verifies the signature and false if none does.
        /// A signature that isn't valid Base64 throws FormatException before any key is tried.
        /// </summary>
        public static bool CheckSignature(string strSignature, string strData)
        {
            byte[] signature = Convert.FromBase64String(strSignature);
            byte[] data = Encoding.ASCII.GetBytes(strData);

            foreach (byte[] key in publicKeys)
            {
                if (ECDSAVerify(key, signature, data))
                    return true;
            }
            return false;
        }
        public static String GetAppPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        /// <summary>
        /// Builds four T/F letters from bits 8, 4, 2 and 1 of the monitor value, highest first,
        /// with the letter for bit 1 inverted. Value 10 gives 8 set → T, 4 clear → F, 2 set → T, 1
        /// clear → T, so "TFTT". If the monitor throws, the fixed "TTTF" is returned, which matches
        /// a value with all four bits set.
        /// </summary>
        public static String GetSysInfo()
        {
            try
            {
                var info = GARDELIX.gardelix_sysinfo.SystemParametersMonitor.GetSystemParameters();

                string result = "";
                for (int i = 8; i >= 1; i >>= 1)
                {
                    var val = (info & i) > 0;
                    if (i==1)
                        result += (val ? 'F' : 'T').ToString();
                    else
                        result += (val ? 'T' : 'F').ToString();
                }
                return result;
            }
            catch
            {
                return "TTTF";
            }
        }
    }
}
