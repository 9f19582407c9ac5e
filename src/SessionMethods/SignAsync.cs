/*
 * Queues a batch of documents for signing and returns an empty object at once. It checks the
 * active key against a 110-second deadline and reads the batch id, document count and URLs. It
 * then passes them to session.asyncSignJob.AddDocumentsBatch together with the key, MAC list,
 * system info and deadline. This method signs nothing itself.
 */
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Forms;
using System;
using System.Net.Http;
using System.Windows.Forms;
using GARDELIX.Data;

namespace GARDELIX.SessionMethods
{
    using Newtonsoft.Json.Linq;

    [SessionMethod("sign-async")]
    class SignAsync : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            DateTime start = DateTime.Now;
            // The same deadline goes into the key check and into the batch, so both count from
            // start.
            var Deadline = start.AddSeconds(110);
            session.CheckActiveKey(Deadline);

            var BatchId = getString("GARDELIX_BATCH_ID", true);
            var DocumentsCount = getInt("GARDELIX_DOCUMENT_COUNT", true);
            var GardelixGetUrl = getString("GARDELIX_GET_URL", true);
            var GardelixPutUrl = getString("GARDELIX_PUT_URL", true);
            var GardelixFileUrl = getString("GARDELIX_FILE_URL", false);
            var GardelixCancelUrl = getString("GARDELIX_CANCEL_URL", true);
            bool ShowSignDialog = true;
            // A missing or malformed GARDELIX_SHOW_SIGN_DIALOG is ignored and leaves the dialog shown.
            try
            {
                ShowSignDialog = getBool("GARDELIX_SHOW_SIGN_DIALOG", true);
            } catch { }

            // The value read from GARDELIX_PUT_URL is stored as GardelixPostUrl.
            session.asyncSignJob.AddDocumentsBatch(new DocumentsBatch
            {
                Id = BatchId,
                Key = session.activeKey,
                DocumentsCount = DocumentsCount,
                GardelixGetUrl = GardelixGetUrl,
                GardelixPostUrl = GardelixPutUrl,
                GardelixFileUrl = GardelixFileUrl,
                GardelixCancelUrl = GardelixCancelUrl,
                MacAddress = Shared.GetMac(hostUri),
                Deadline = Deadline,
                GardelixSysInfo = Shared.GetSysInfo(),
                ShowSignDialog = ShowSignDialog
            });

            return new JObject();
        }
    }
}
