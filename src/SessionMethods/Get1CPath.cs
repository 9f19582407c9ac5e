/*
 * Handles get-1c-path by asking Integrate1C for the path that belongs to the request's UserId.
 */
using Newtonsoft.Json.Linq;
using GARDELIX.SessionMethods;

namespace GARDELIX.SessionMethods
{
    // Вернуть путь к файлу 1С
    [SessionMethod("get-1c-path")]
    class Get1CPath : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string path = Integrate1C.Get1CPath(UserId);
            JObject response = new JObject();
            // When no path is found, the response is an empty object rather than one with PATH set
            // to null.
            if (path != null)
                response.Add(
                    "PATH",
                    path
                    );
            return response;
        }
    }
}
