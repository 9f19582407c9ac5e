/*
 * Runs a background worker that signs batches of documents fetched over HTTP and posts the
 * signatures back. AddDocumentsBatch only enqueues a batch. The thread started by Start dequeues
 * batches one at a time, and Sign walks each document index in order: it fetches the document,
 * shows a preview, signs it with the batch's key and posts the result. Every request is a
 * form-urlencoded POST built by PostDataGetStream. A refusal or any exception stops the batch and
 * reports an error code to the batch's cancel URL.
 */
using System.Text;
using System.Security.Cryptography;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utils = GARDELIX.CryptoProviders.Common.Utils;

namespace GARDELIX
{
    public class AsyncSignJob
    {
        /// <summary>
        /// Filled by AddDocumentsBatch from any thread and drained only by the worker thread, so
        /// batches are signed strictly one after another in arrival order.
        /// </summary>
        private readonly ConcurrentQueue<DocumentsBatch> queue;
        private readonly Thread thread;
        private bool isRunning = false;

        public AsyncSignJob()
        {
            // This setting is process-wide, so it applies to every HttpWebRequest the process
            // creates, not only those made here.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            queue = new ConcurrentQueue<DocumentsBatch>();
            // The thread is created but not started; Start must be called once before queued
            // batches are processed.
            thread = new Thread(Run);
        }

        public void Start()
        {
            thread.Start();
        }

        public void Run()
        {
            Thread.CurrentThread.Name = "AsyncSignJob";

            isRunning = true;
            // Stop only clears the flag, so the loop ends after the current batch finishes or the
            // current one-second sleep ends.
            while (isRunning)
            { 
                if (queue.TryDequeue(out var batch))
                {
                    Sign(batch);
                }
                else
                {
                    // Polling with a one-second sleep means a newly queued batch waits up to about
                    // a second before work begins.
                    Thread.Sleep(1000);
                }
            }
        }

        public void Stop()
        {
            isRunning = false;
        }

        
        private void Sign(DocumentsBatch batch)
        {
            // Documents are addressed only by index from 0 to DocumentsCount-1; a count of zero
            // skips straight to EndAsyncBatch.
            for (var i = 0; i < batch.DocumentsCount; i++)
            {
                try
                {
                    Shared.Log($"Загружаю документ {i} в пачке {batch.Id}");

                    var strJson = GetDocument(batch, i);

                    Shared.Log("Документ загружен");

                    DataToSign signData;
                    // A JSON body may carry base64 content under GARDELIX_CONTENT and a list of
                    // files under GARDELIX_FILES; either one may be absent, in which case content
                    // stays null or no files are added.
                    try
                    {
                        var json = JsonConvert.DeserializeObject<JObject>(strJson);
                        Shared.Log("Получил json с GET_URL:\n" + strJson);

                        byte[] content = null;
                        if (json.TryGetValue("GARDELIX_CONTENT", out var contentToken))
                            content = Convert.FromBase64String(contentToken.Value<string>());

                        signData = new DataToSign(content, batch.Id, batch.DocumentsCount);

                        if (json.TryGetValue("GARDELIX_FILES", out var filesToken))
                        {
                            // Each file entry must have FILE_ID and FILE_NAME; a missing one
                            // throws, which the outer catch turns into cancelling the whole batch
                            // with ID_EXCEPTION.
                            foreach (var fileToken in filesToken)
                            {
                                var fileJson = fileToken.ToObject<JObject>();
                                if (!fileJson.TryGetValue("FILE_ID", out var fileIdToken))
                                {
                                    Shared.Log("Нет идентификатора файла в json\n" + JsonConvert.SerializeObject(json));
                                    throw new Exception();
                                }
                                if (!fileJson.TryGetValue("FILE_NAME", out var fileNameToken))
                                {
                                    Shared.Log("Нет имени файла в json\n" + JsonConvert.SerializeObject(json));
                                    throw new Exception();
                                }

                                var fileId = fileIdToken.Value<string>();
                                var fileName = fileNameToken.Value<string>();

                                var dataToPost = new JObject
                                {
                                    new JProperty("GARDELIX_BATCH_ID", batch.Id),
                                    new JProperty("GARDELIX_DOCUMENT_INDEX", i),
                                    new JProperty("GARDELIX_FILE_ID", fileId)
                                };
                                Shared.Log($"Скачиваю файл {batch.Id}:{i}:{fileId}");
                                // Files come from GardelixFileUrl when it is set and otherwise
                                // from GardelixGetUrl, with the file id added to the batch id and
                                // document index.
                                var fileStream = PostDataGetStream(batch.GardelixFileUrl ?? batch.GardelixGetUrl, dataToPost);
                                Shared.Log($"Добавляю файл для подписания: {fileId}:{fileName}, {fileStream.Length} байт, SHA1: {Utils.Fingerprint(fileStream.ToArray())}");
                                signData.AppendFile(fileName, fileStream, fileId);
                                Shared.Log("Файл:\n" + Convert.ToBase64String(fileStream.ToArray(), Base64FormattingOptions.InsertLineBreaks) + "\n");
                            }
                        }
                    }
                    catch (JsonReaderException)
                    {
                        // A body that is not valid JSON is signed as plain text in full instead of
                        // being treated as an error.
                        signData = new DataToSign(strJson, batch.Id, batch.DocumentsCount);
                    }

                    signData.Deadline = batch.Deadline;
                    signData.ShowSignDialog = batch.ShowSignDialog;

                    Shared.Log("Показываю документ клиенту");
                    string res = UI.ShowPreview(signData);

                    // Any non-null result from the preview counts as a refusal: the batch is
                    // cancelled and the remaining documents are not fetched.
                    if (res != null)
                    {
                        CancelSign(batch, Shared.Ids.ID_USER_REFUSED_TO_SIGN);
                        return;
                    }

                    batch.Key.Sign(signData);

                    // Copying the flag back lets whatever value signing leaves in signData carry
                    // over to later documents in the batch and to the GARDELIX_SHOW_SIGN_DIALOG
                    // field posted below.
                    batch.ShowSignDialog = signData.ShowSignDialog;
                    
                    // A document with files goes through PostSignEx, which posts per-file
                    // signatures and the content signature only when there is content; otherwise
                    // the single content signature is posted.
                    if (signData.HasFiles)
                        PostSignEx(batch, i, signData);
                    else
                        PostSign(batch, i, Convert.ToBase64String(signData.Signature));
                }
                catch (Exception ex)
                {
                    Shared.Log(ex);
                    // Cancelling makes HTTP calls of its own, so its failure is only logged so
                    // that it cannot escape and end the worker thread.
                    try { CancelSign(batch, Shared.Ids.ID_EXCEPTION); } catch (Exception e) { Shared.Log(e); }
                    return;
                }
            }
            // Reached only when every document succeeded; the cancel paths return early because
            // CancelSign already calls EndAsyncBatch.
            UI.EndAsyncBatch(batch.Id);
        }

        private string GetDocument(DocumentsBatch batch, int index)
        {
            var dataToPost = new JObject
            {
                new JProperty("GARDELIX_BATCH_ID", batch.Id),
                new JProperty("GARDELIX_DOCUMENT_INDEX", index)
            };
            return PostData(batch.GardelixGetUrl, dataToPost);
        }
        
        private MemoryStream GetDocumentFile(DocumentsBatch batch, int index, string strFileId)
        {
            var dataToPost = new JObject
            {
                new JProperty("GARDELIX_BATCH_ID", batch.Id),
                new JProperty("GARDELIX_DOCUMENT_INDEX", index),
                new JProperty("GARDELIX_FILE_ID", strFileId)
            };
            return PostDataGetStream(batch.GardelixGetUrl, dataToPost);
        }

        /// <summary>
        /// Reports one content signature together with the key id and the batch's MAC address list
        /// and system info.
        /// </summary>
        private void PostSign(DocumentsBatch batch, int index, string strSignatureBase64)
        {
            Shared.Log($"Пачка: {batch.Id}, номер документа: {index}");
            var dataToPost = new JObject
            {
                new JProperty("GARDELIX_SIGNATURE", strSignatureBase64),
                new JProperty("GARDELIX_KEY_ID", batch.Key.Container.KeyId),
                new JProperty("GARDELIX_BATCH_ID", batch.Id),
                new JProperty("GARDELIX_DOCUMENT_INDEX", index),
                new JProperty("GARDELIX_MAC_ADDRESS_LIST", batch.MacAddress),
                new JProperty("GARDELIX_SYSINFO", batch.GardelixSysInfo),
                new JProperty("GARDELIX_SHOW_SIGN_DIALOG", batch.ShowSignDialog)
            };
            PostData(batch.GardelixPostUrl, dataToPost);
        }

        private void PostSignEx(DocumentsBatch batch, int index, DataToSign signedData)
        {
            Shared.Log($"PostSignEx: Пачка: {batch.Id}, номер документа: {index}");
            
            // Builds a JSON object as text that maps each file id to its base64 signature, e.g.
            // files a and b give {"a":"...","b":"..."}; it is sent as one string field rather than
            // as nested JSON.
            StringBuilder sb = new StringBuilder("{");
            foreach (var file in signedData.FilesToSign)
            {
                // Right after the opening brace the length is 1, so a comma is written only before
                // the second and later entries.
                if(sb.Length > 1)sb.Append(",");
                sb.Append("\"").Append(file.Id).Append("\":\"").Append(Convert.ToBase64String(file.Signature)).Append("\"");
            }
            sb.Append("}");
            var dataToPost = new JObject
            {
                new JProperty("GARDELIX_KEY_ID", batch.Key.Container.KeyId),
                new JProperty("GARDELIX_BATCH_ID", batch.Id),
                new JProperty("GARDELIX_DOCUMENT_INDEX", index),
                new JProperty("GARDELIX_MAC_ADDRESS_LIST", batch.MacAddress),
                new JProperty("GARDELIX_SYSINFO", batch.GardelixSysInfo),
                new JProperty("GARDELIX_SHOW_SIGN_DIALOG", batch.ShowSignDialog)
            };
            if (signedData.HasContent)
                dataToPost.Add(new JProperty("GARDELIX_SIGNATURE", Convert.ToBase64String(signedData.Signature)));
            if (signedData.HasFiles)
            {
                dataToPost.Add(new JProperty("GARDELIX_FILE_SIGNATURES", sb.ToString()));
            }
            
            PostData(batch.GardelixPostUrl, dataToPost);
            Shared.Log("Подпись отправлена");
        }
        
        /// <summary>
        /// Ends the batch in the UI before contacting the server, so the UI is updated even if the
        /// POST below throws.
        /// </summary>
        private void CancelSign(DocumentsBatch batch, Shared.Ids reason, string strException = "")
        {
            Shared.Log("Подписание отменено, пачка: " + batch.Id);
            UI.EndAsyncBatch(batch.Id);
            // Reasons other than the three handled cases are reported as code 100; for example
            // ID_USER_REFUSED_TO_SIGN is sent as 2.
            string errorCode = "100";
            switch (reason)
            {
                case Shared.Ids.ID_USER_TIMEOUT:
                    errorCode = "1";
                    break;
                case Shared.Ids.ID_USER_REFUSED_TO_SIGN:
                    errorCode = "2";
                    break;
                case Shared.Ids.ID_EXCEPTION:
                    errorCode = "3";
                    break;
            }
            var dataToPost = new JObject
            {
                new JProperty("GARDELIX_BATCH_ID", batch.Id),
                new JProperty("GARDELIX_ERROR_CODE", errorCode)
            };
            PostData(batch.GardelixCancelUrl, dataToPost);
        }

        private string PostData(string url, JObject data)
        {            
            var stream = PostDataGetStream(url, data);
            // PostDataGetStream returns its stream positioned after the last written byte, so it
            // must be rewound before reading.
            stream.Seek(0, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }

        private MemoryStream PostDataGetStream(string url, JObject data)
        {
            List<string> fields = new List<string>();
            // Each top-level property becomes key=value with only the value escaped; keys are sent
            // as written.
            foreach (var pair in data)
            {
                fields.Add(pair.Key + "=" + EncodeParam(pair.Value.ToString()));
            }

            string strData = string.Join("&", fields);

            // The random part is appended directly, so the configured URL must already end with a
            // query separator such as ? or & for it to form a parameter.
            string strRequestUrl = url + "GARDELIX_RANDOM=" + Utils.GenerateRandomString(8, "0123456789ABCDEF");
            
            Shared.Log("POST " + strRequestUrl);
            
            var httpRequest = (HttpWebRequest)WebRequest.Create(strRequestUrl);
            httpRequest.UserAgent = "GARDELIX Plugin " + Shared.Version;
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/x-www-form-urlencoded";

            var buff = Encoding.UTF8.GetBytes(strData);
            using (var requestStream = httpRequest.GetRequestStream())
                requestStream.Write(buff, 0, buff.Length);
        
            // For an error status GetResponse throws a WebException, which reaches the catch in
            // Sign and cancels the batch.
            var httpResponse = (HttpWebResponse)httpRequest.GetResponse();
            
            Shared.Log($"Response code={(int)httpResponse.StatusCode} {httpResponse.StatusDescription}");

            var responseStream = httpResponse.GetResponseStream();
            // A null response stream yields null, which callers then dereference, so a body is
            // effectively required.
            if (responseStream == null)
                return null;
            
            var memoryStream = new MemoryStream();
            
            byte[] buffer = new byte[65536];
            int bytesRead;
            // Copies the whole body in 64 KiB chunks into memory, so a large file is held entirely
            // in RAM before signing.
            while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                memoryStream.Write(buffer, 0, bytesRead);
            httpResponse.Close();

            return memoryStream;
        }
            
        /// <summary>
        /// Can be called from any thread; it only logs and enqueues, and the batch waits until the
        /// worker reaches it.
        /// </summary>
        public void AddDocumentsBatch(DocumentsBatch batch)
        {
            Shared.Log("Новая пачка для подписи, номер: " + batch.Id + " get url " + batch.GardelixGetUrl + " post url " + batch.GardelixPostUrl);
			queue.Enqueue(batch);
        }
        
        private string EncodeParam(string param)
        {
            // The percent sign is replaced first so the escapes added afterwards are not encoded
            // again: "a+b" becomes "a%2Bb", not "a%252Bb"; characters other than these six are
            // sent unchanged.
            return param.Replace("%", "%25").Replace("+", "%2B").Replace("=", "%3D").Replace(":", "%3A").Replace("&", "%26").Replace(" ", "%20");
        }
    }

    /// <summary>
    /// Describes one signing batch; Deadline and ShowSignDialog are copied onto each document's
    /// DataToSign, while MacAddress and GardelixSysInfo are sent with every posted signature.
    /// </summary>
    public class DocumentsBatch
    {
        public string Id { get; set; }
        /// <summary>
        /// Signs every document in the batch, and its container's KeyId is reported with each
        /// signature.
        /// </summary>
        public KeyInstance Key { get; set; }

        public int DocumentsCount { get; set; }
		public string GardelixGetUrl { get; set; }
        public string GardelixPostUrl { get; set; }
        /// <summary>
        /// Optional; when it is null, file downloads use GardelixGetUrl.
        /// </summary>
        public string GardelixFileUrl { get; set; }
        public string GardelixCancelUrl { get; set; }
        public string MacAddress { get; set; }
        public DateTime Deadline { get; set; }
        public string GardelixSysInfo { get; set; }
        /// <summary>
        /// Updated by Sign after each document, so a value changed while signing one document
        /// applies to the next.
        /// </summary>
        public bool ShowSignDialog { get; set; }
    }
}
