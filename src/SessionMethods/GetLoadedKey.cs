/*
 * Handles get-loaded-key: reports the UserId of the session's active key container, or returns an
 * empty object when no key is active.
 */
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    // Вернуть информацию о загруженном ключе
    [SessionMethod("get-loaded-key")]
    class GetLoadedKey : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JObject response = new JObject();

            if (session.activeKey != null)
                response.Add("USER_ID", session.activeKey.Container.UserId);

            return response;
        }
    }
}
