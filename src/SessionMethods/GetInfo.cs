using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    // Вернуть информацию о текущем сеансе
    [SessionMethod("get-info")]
    class GetInfo : BrowserSessionMethod
    {
        /// <summary>
        /// The key count is read from the shared table as it stands; no rescan happens here.
        /// </summary>
        public override JToken doProcessMessage()
        {
            return new JObject
            {
                { "GARDELIX_KEY_COUNT", BrowserSession.keys.Count }, // Количество обнаруженных ключей
                { "GARDELIX_SESSION_ID", session.id }, // Идентификатор текущего сеанса
                { "version", Shared.Version } // Версия расширения
            };
        }
    }
}
