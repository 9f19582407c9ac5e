using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.SessionMethods;
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("change-password-init")]
    class ChangePasswordInit : BrowserSessionMethod
    {
        /// <summary>
        /// Обработать запрос на начало авторизации с целью смены пароля.
        /// </summary>
        /// <returns></returns>
        public override JToken doProcessMessage()
        {
            // Starts a change-password flow for the userId. The returned CONTEXT_ID is what
            // ask-password and change-password-finish take.
            return new JObject() { { "CONTEXT_ID", this.session.ChangePasswordInit(this.UserId) } };
        }
    }
}
