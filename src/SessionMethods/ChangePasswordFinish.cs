/*
 * Completes a password change. The context named by CONTEXT_ID must exist and hold both the old
 * and the new password, and the same no-context error is thrown when any of the three is missing.
 * The session then performs the change with the client's WEAK_PASSWORD flag, and the context is
 * removed whether the change succeeds or throws.
 */
using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders.Common;
using System.Security.Cryptography;
using GARDELIX.Data;
using GARDELIX.SessionMethods;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("change-password-finish")]
    class ChangePasswordFinish : BrowserSessionMethod
    {
        /// <summary>
        /// Обработать запрос на установку пароля
        /// </summary>
        /// <returns></returns>
        public override JToken doProcessMessage()
        {
            string contextId = getString("CONTEXT_ID");

            PasswordContext passwdContext = this.session.GetPasswordContext(contextId);
            if (passwdContext == null) throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT));
            if (passwdContext.OldPassword == null)
            {
                Shared.Log("В контексте нет старого пароля");
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT));
            }
            if (passwdContext.Password == null)
            {
                Shared.Log("В контексте нет нового пароля");
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT));
            }

            // WEAK_PASSWORD is required, and a missing flag throws here before the change starts,
            // so in that case the context is not removed.
            bool weakPassword = getBool("WEAK_PASSWORD");

            try
            {
                this.session.ChangePasswordFinish(passwdContext, weakPassword);
            }
            finally
            {
                this.session.RemovePasswordContext(passwdContext);
            }

            return new JObject();
        }
    }
}
