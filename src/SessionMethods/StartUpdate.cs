/*
 * Starts UpdateManager's update and answers {"status": "exit"}. That answer is built only if
 * StartUpdate returns without throwing.
 */
using System.IO;
using GARDELIX.CryptoProviders.Common;
using static System.Windows.Forms.Application;
using static System.IO.File;

namespace GARDELIX.SessionMethods
{
    using Newtonsoft.Json.Linq;

    [SessionMethod("start-update")]
    class StartUpdate : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JObject response = new JObject();
            UpdateManager.StartUpdate();
            response.Add("status",  "exit");
            return response;
        }
    }
}
