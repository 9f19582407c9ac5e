/*
 * Handles enumerate-keys: the session rescans key storage, then the JSON of each entry in the
 * shared BrowserSession.keys map goes into the KEYS array.
 */
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    // Пересканировать хранилища ключей
    [SessionMethod("enumerate-keys")]
    class EnumerateKeys : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {

            JArray array = new JArray();

            session.EnumerateKeys();

            foreach(KeyInstance kinst in BrowserSession.keys.Values)
            {
                // Null entries in the map are skipped.
                if(kinst != null)
                    array.Add(kinst.JsonValue);
            }

            return new JObject
            {
                { "KEYS", array }
            };
        }
    }
}
