using Newtonsoft.Json.Linq;
using GARDELIX.Data;

namespace GARDELIX.SessionMethods
{
    // Создать контекст пароля для выбранного ключа, не запрашивая пароль
    [SessionMethod("preload-key")]
    class PreLoadKey : BrowserSessionMethod
    {
        /// <summary>
        /// Returns a new context id without prompting; the password is supplied to that context
        /// later.
        /// </summary>
        public override JToken doProcessMessage()
        {
            return new JObject {
                {
                    "CONTEXT_ID", session.NewPasswordContext(UserId)
                }
            };
        }
    }
}
