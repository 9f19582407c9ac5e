/*
 * Downloads, verifies and installs a new version of the host through a chain of processes.
 * DownloadUpdate fetches a zip into the update folder on a background thread, checks its SHA-256
 * against the expected hash and writes a manifest with the version and hash. StartUpdate re-checks
 * the zip against the manifest, extracts it flat and launches the extracted executable with
 * "update" and its own process id. Update waits for a given process, copies the update over the
 * working directory, removes files not in the update and launches the executable with "cleanup".
 * CleanUp waits likewise and deletes the update folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Diagnostics;
using System.Threading;
using GARDELIX.Tokens;
using System.Security.Cryptography;
using GARDELIX.Passwords;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.CryptoPro;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace GARDELIX
{
    public class UpdateManager
    {
        private const string UPDATE_DIR = "update";
        private const string MANIFEST_FILENAME = "manifest.json";
        private const string EXEC_NAME = "gardelix-nmh.exe";

        private enum I
        {
            ERR_CRC = 0,
            ERR_HTTP_STATUS
        }
        private static Dictionary<Language, Dictionary<I, String>> strings = new Dictionary<Language, Dictionary<I, String>>
        {
            {
                Language.RU,
                new Dictionary<I, string>
                {
                    { I.ERR_CRC, "Ошибка обновления, несовпадение контрольной суммы" },
                    { I.ERR_HTTP_STATUS, "Ошибка в ответе сервера {0} {1}" }
                }
            },
            {
                Language.EN,
                new Dictionary<I, string>
                {
                    { I.ERR_CRC, "Update error, checksum mismatch" },
                    { I.ERR_HTTP_STATUS, "Error in server response {0} {1}" }
                }
            }
        };

        /// <summary>
        /// Falls back to RU while no language has been chosen, so it never indexes a missing
        /// dictionary entry.
        /// </summary>
        private static string LS(I id)
        {
            return strings[LocalizableForm.language == Language.NO_LANGUAGE ? Language.RU : LocalizableForm.language][id];
        }

        /// <summary>
        /// update_to names the version and the file "version-&lt;update_to&gt;.zip". hash is the
        /// expected digest, compared to Utils.ByteArrayToString of the SHA-256 after both are
        /// upper-cased.
        /// </summary>
        public string update_to;
        public string url;
        public string hash;

        public UpdateManager(String update_to, String url, String hash)
        {
            this.update_to = update_to;
            this.url = url;
            this.hash = hash;
        }

        /// <summary>
        /// The download thread sets this to true when DownloadAsync ends, on success and on failure
        /// alike, so it signals that the download finished but not whether it worked.
        /// </summary>
        public bool downloadFinished = false;
        public void DownloadUpdate()
        {
            // Returns at once. The thread name "UpdateDownloader" becomes the prefix of that
            // thread's log lines.
            Thread t = new Thread(new ParameterizedThreadStart(DownloadAsync));
            t.Name = "UpdateDownloader";
            t.Start(this);
        }

        private void DownloadAsync(object manager)
        {
            try
            {
                // Any earlier download, extracted files or manifest are discarded first, so the
                // folder, which is relative to the working directory, holds only this version.
                if (Directory.Exists(UPDATE_DIR))
                {
                    Directory.Delete(UPDATE_DIR, true);
                }
                Directory.CreateDirectory(UPDATE_DIR);

                var client = new HttpClient();
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                var cryptoService = new SHA256Managed();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                String actualHash;

                using (HttpResponseMessage response = client.SendAsync(request).Result)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (var fileStream = new FileStream(Path.Combine(UPDATE_DIR, "version-" + update_to + ".zip"), FileMode.Create))
                        {
                            response.Content.ReadAsStreamAsync().Result.CopyTo(fileStream);
                        }

                        // The file is reopened after the write stream has closed, so the hash
                        // covers exactly the bytes on disk.
                        using (var fileStream = new FileStream(Path.Combine(UPDATE_DIR, "version-" + update_to + ".zip"), FileMode.Open))
                        {
                            actualHash = Utils.ByteArrayToString(cryptoService.ComputeHash(fileStream));

                            Shared.Log("Контрольная сумма: " + actualHash);
                            // A mismatch throws, and the catch below deletes the zip and the
                            // folder. No manifest is written, so GetUploadedVersion sees no
                            // update.
                            if (actualHash.ToUpper() != hash.ToUpper())
                                throw new Exception(LS(I.ERR_CRC));
                        }
                    }
                    else
                        throw new Exception(String.Format(LS(I.ERR_HTTP_STATUS), (int)response.StatusCode, response.ReasonPhrase));
                }

                Shared.Log("Загружено обновление. Версия: " + update_to + ", url: " + url + ", hash: " + hash);

                // The manifest is written last, so its presence marks a download that finished and
                // passed the hash check.
                JObject manifest = new JObject
                {
                    new JProperty("version", update_to),
                    new JProperty("hash", hash)
                };

                File.WriteAllText(Path.Combine(UPDATE_DIR, MANIFEST_FILENAME), manifest.ToString(Formatting.Indented));

                Shared.Log("Загрузка обновления завершена");
            }
            catch (Exception e)
            {
                // Cleanup failures are swallowed so that the original exception still reaches the
                // log.
                try
                {
                    File.Delete(Path.Combine(UPDATE_DIR, "version-" + update_to + ".zip"));
                    Directory.Delete(UPDATE_DIR, true);
                }
                catch
                {
                }

                Shared.Log(e);
            }
            downloadFinished = true;
        }

        /// <summary>
        /// Returns null when the update folder is absent or the manifest has no version. A folder
        /// without a manifest makes File.OpenText throw to the caller.
        /// </summary>
        public static string GetUploadedVersion()
        {
            if (!Directory.Exists(UPDATE_DIR))
                return null;

            using (StreamReader file = File.OpenText(Path.Combine(UPDATE_DIR, MANIFEST_FILENAME)))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                JObject manifest = (JObject)JToken.ReadFrom(reader);

                JToken version;
                if (manifest.TryGetValue("version", out version))
                    return version.ToString();
            }
            return null;
        }

        /// <summary>
        /// Returns quietly when there is no update folder. Otherwise a missing manifest field, a
        /// missing zip or a hash mismatch throws to the caller.
        /// </summary>
        public static void StartUpdate()
        {
            Shared.Log("Проверка контрольной суммы");

            if (!Directory.Exists(UPDATE_DIR))
                return;
            string manifestFile = Path.Combine(UPDATE_DIR, MANIFEST_FILENAME);

            JObject manifest = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(manifestFile));

            string updTo = manifest["version"].Value<string>();
            string expectedHash = manifest["hash"].Value<string>();

            string zipFile = Path.Combine(UPDATE_DIR, "version-" + updTo + ".zip");
            using (var fileStream = new FileStream(zipFile, FileMode.Open))
            {
                string actualHash = Utils.ByteArrayToString(new SHA256Managed().ComputeHash(fileStream));

                if (expectedHash.ToUpper() != actualHash.ToUpper())
                    throw new Exception(LS(I.ERR_CRC));
            }

            using (ZipFile zip = new ZipFile(zipFile))
            {
                // The loop walks a copied list while each entry's FileName is rewritten.
                // GetFileName drops folder parts, so "bin/app.dll" is extracted as
                // "update/app.dll".
                foreach (ZipEntry e in new List<ZipEntry>(zip.Entries))
                {
                    e.FileName = Path.GetFileName(e.FileName);
                    e.Extract(UPDATE_DIR);
                }
            }
            // Removing the zip and manifest leaves only the extracted files for Update to copy
            // out. From here on, GetUploadedVersion throws because the folder has no manifest.
            File.Delete(zipFile);
            File.Delete(manifestFile);
            StartProcess(Path.Combine(UPDATE_DIR, EXEC_NAME), UPDATE_DIR, Process.GetCurrentProcess().Id.ToString());
        }

        public static void Update(int pid)
        {
            Shared.Log("Готов к обновлению файлов. Ожидаю завершение родительского процесса.");
            Process p;
            // A pid that no longer exists makes GetProcessById throw, and the wait is skipped.
            try
            {
                p = Process.GetProcessById(pid);
                Shared.Log(String.Format("p={0}", p));
                p.WaitForExit();
                Shared.Log("Ожидание завершено");
            }
            catch (Exception)
            {
                Shared.Log("Процесс уже завершился");
            }

            // Records the file names present before copying and strikes off each one the update
            // also contains. Whatever remains is deleted, so the top level of the working
            // directory ends up holding only the update's files. Subfolders, including the update
            // folder itself, are not touched.
            var currentlyPresentFileNames = new List<string>();
            foreach (var file in Directory.GetFiles(Directory.GetCurrentDirectory()))
            {
                currentlyPresentFileNames.Add(Path.GetFileName(file));
            }

            var files = Directory.GetFiles(UPDATE_DIR);
            foreach (String from in files)
            {
                string file = Path.GetFileName(from);
                string to = Path.Combine(Directory.GetCurrentDirectory(), file);
                Shared.Log("Копирую " + from + " -> " + to + " с заменой");
                File.Copy(from, to, true);
                if (currentlyPresentFileNames.Contains(file))
                    currentlyPresentFileNames.Remove(file);
            }
            foreach (string redundantFile in currentlyPresentFileNames)
            {
                Shared.Log("Удаляю файл " + redundantFile);
                File.Delete(redundantFile);
            }
            Shared.Log("Обновление файлов завершено, запускаю процесс очистки");
            // Starts the newly copied executable with "cleanup" and this process's id.
            StartProcess(Path.Combine(Directory.GetCurrentDirectory(), EXEC_NAME), "cleanup", Process.GetCurrentProcess().Id.ToString());
        }
        /// <summary>
        /// Creates or opens the named manual-reset event, sets it and hands it to
        /// NativeMessagingHost.setWaitHandle. It then waits for the given pid to exit, so the
        /// update folder is deleted only after that process has ended.
        /// </summary>
        public static void CleanUp(int pid)
        {
            Shared.Log("Запускается процесс очистки");
            EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, Shared.EVENT_CLEANUP);
            waitHandle.Set();
            NativeMessagingHost.setWaitHandle(waitHandle);

            Process p;
            try
            {
                p = Process.GetProcessById(pid);
                Shared.Log(String.Format("p={0}", p));
                p.WaitForExit();
                Shared.Log("Ожидание завершено");
            }
            catch (Exception)
            {
                Shared.Log("Процесс уже завершился");
            }
            if (Directory.Exists(UPDATE_DIR))
            {
                Directory.Delete(UPDATE_DIR, true);
            }
            Shared.Log("Обновление до версии " + Shared.Version + " завершено");
        }

        /// <summary>
        /// path is combined with the working directory, and an absolute path such as the one Update
        /// passes comes back unchanged from Path.Combine. Action and id are joined with one space
        /// as the argument string. A failure is logged and rethrown to the caller.
        /// </summary>
        private static void StartProcess(string path, String action, String eventId)
        {
            String fileName = Path.Combine(Directory.GetCurrentDirectory(), path);
            Shared.Log("Старт процесса: образ=" + fileName + ", действие=" + action + ", событие=" + eventId);
            try
            {
                ProcessStarter.StartProcess(fileName, Directory.GetCurrentDirectory(), action + " " + eventId);
            }
            catch (Exception e)
            {
                Shared.Log(e);
                throw e;
            }
        }
    }
}
