/*
 * Handles close-session by asking the current session to close itself and returning an empty
 * object to the client.
 */
using GARDELIX.CryptoProviders;
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("close-session")]
    class CloseSession : BrowserSessionMethod
    {
        /// <summary>
        /// Закрываем сессию
        /// 
        /// </summary>
        /// <returns></returns>
        public override JToken doProcessMessage()
        {
            session.CloseSession();
            return new JObject();
        }
    }
}
