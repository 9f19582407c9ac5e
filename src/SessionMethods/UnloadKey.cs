/*
 * Calls session.UnloadKey and returns an empty object. Any exception from UnloadKey reaches the
 * caller.
 */
using GARDELIX.CryptoProviders;
using System.Windows.Forms;

namespace GARDELIX.SessionMethods
{
    using Newtonsoft.Json.Linq;
    using static SessionMethods_loc;

    [SessionMethod("unload-key")]
    class UnloadKey:BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            session.UnloadKey();
            return new JObject();
        }
    }
}
