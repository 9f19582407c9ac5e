/*
 * Handles get-mac-address by returning the result of Shared.GetMac for hostUri under
 * GARDELIX_MAC_ADDRESS.
 */
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    // Вернуть MAC-адрес сетевого интерфейса
    [SessionMethod("get-mac-address")]
    class GetMacAddress : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            return new JObject
            {
                {
                    "GARDELIX_MAC_ADDRESS",
                    Shared.GetMac(hostUri, !getBool("dynamic", false))
                }
            };
        }
    }
}
