/*
 * Signs content and any attached files synchronously with the session's active key and returns the
 * signatures. It builds a DataToSign, checks the key against a 50-second deadline, decodes the
 * files and shows the preview, and only then calls Sign. The response echoes GARDELIX_CONTEXT and
 * adds the key id, MAC list and a random value.
 */
using System;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using System.IO;
using GARDELIX.Data;

namespace GARDELIX.SessionMethods
{
    using Newtonsoft.Json.Linq;

    [SessionMethod("sign")]
    class Sign : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var Content = getString("GARDELIX_CONTENT", false);
            var Context = getString("GARDELIX_CONTEXT", false);
            // The dialog is shown unless GARDELIX_SHOW_SIGN_DIALOG is present. When it is present,
            // its value must convert to bool.
            bool showSignDialog = true;
            if (message.ContainsKey("GARDELIX_SHOW_SIGN_DIALOG"))
            {
                showSignDialog = message["GARDELIX_SHOW_SIGN_DIALOG"].Value<bool>();
            }

            var dataToSign = new DataToSign(Content, null, 1) { Deadline = DateTime.Now.AddSeconds(50), ShowSignDialog = showSignDialog };

            session.CheckActiveKey(dataToSign.Deadline);

            // prepare Files for signing
            if (message.ContainsKey("GARDELIX_FILES"))
            {
                var Files = message["GARDELIX_FILES"];
                foreach (var file in Files)
                {
                    // FILE_DATA is an array of base64 chunks, decoded and written back to back
                    // into one stream. Two 3-byte chunks give a 6-byte file.
                    MemoryStream ms = new MemoryStream();
                    BinaryWriter bw = new BinaryWriter(ms);
                    foreach (var fileData in file["FILE_DATA"])
                    {
                        var data = fileData.Value<string>();
                        bw.Write(Convert.FromBase64String(data));
                    }
                    dataToSign.AppendFile(file["FILE_NAME"].Value<string>(),ms);
                }
            }

            // A non-null string from the preview aborts with that message before anything is
            // signed.
            var error = Forms.UI.ShowPreview (dataToSign);
            if (error != null)
            {
                throw new GARDELIXException(error);
            }

            session.activeKey.Sign (dataToSign);

            var response = new JObject { { "GARDELIX_CONTEXT", Context }, 
                { "GARDELIX_KEY_ID", dataToSign.KeyId }, 
                { "GARDELIX_MAC_ADDRESS_LIST", Shared.GetMac ( hostUri )} ,
                { "GARDELIX_RANDOM", Utils.GenerateRandomString(8,"0123456789ABCDEF")}, 
                { "GARDELIX_SHOW_SIGN_DIALOG", dataToSign.ShowSignDialog } };
            // Each signature kind is added only when DataToSign reports that it has that input.
            if (dataToSign.HasContent)
            {
                response.Add("GARDELIX_SIGNATURE", Convert.ToBase64String(dataToSign.Signature));
            }
            if (dataToSign.HasFiles)
            {
                JArray fileSignatures = new JArray();
                foreach (var file in dataToSign.FilesToSign)
                {
                    fileSignatures.Add(new JObject { { "FILE_ID", file.SHA1 },{ "FILE_NAME", file.FileName }, { "FILE_SIGNATURE", Convert.ToBase64String (file.Signature) } });
                }
                // An empty array is left out of the response.
                if (fileSignatures.Count > 0) response.Add("GARDELIX_FILE_SIGNATURES", fileSignatures);
            }
            return response;
        }
    }
}
