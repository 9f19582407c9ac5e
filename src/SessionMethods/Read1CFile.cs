/*
 * Handles read-1c-file by returning, under DATA, whatever Integrate1C.Read1CFile gives for the
 * request's UserId. A null result is not filtered out here.
 */
using Newtonsoft.Json.Linq;
using GARDELIX.SessionMethods;

namespace GARDELIX.SessionMethods
{
    // Прочитать файл 1С
    [SessionMethod("read-1c-file")]
    class Read1CFile : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JObject response = new JObject();
            response.Add(
                "DATA",
                Integrate1C.Read1CFile(UserId)
                );
            return response;
        }
    }
}
