/*
 * Handles create-csr-with-password. It looks up the password context named by CONTEXT_ID and has
 * the session build the CSR from that context and the WEAK_PASSWORD flag. The context is removed
 * afterwards whether the call succeeds or throws, so each context serves one attempt.
 */
using Newtonsoft.Json.Linq;
using GARDELIX;
using GARDELIX.Data;
using GARDELIX.SessionMethods;
using static GARDELIX.SessionMethods.SessionMethods_loc;

namespace GARDELIX.SessionMethods
{
    // Создать CSR с использованием контекста, для которого ранее был задан пароль
    [SessionMethod("create-csr-with-password")]
    class CreateCSRWithPassword : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string context_id = getString("CONTEXT_ID");

            PasswordContext context = session.GetPasswordContext(context_id);
            if (context == null)
                throw new GARDELIXException(LS(I.ERR_NO_PASSWORD_CONTEXT), null);

            // A context can exist without a password. It gets the same error as a missing context,
            // but only this case is logged.
            if (context.Password == null)
            {
                Shared.Log("В контексте нет пароля");
                throw new GARDELIXException(LS(I.ERR_NO_PASSWORD_CONTEXT), null);
            }

            bool weakPassword = getBool("WEAK_PASSWORD");

            try
            {
                return session.CreateCSRWithPassword(context, weakPassword);
            }
            finally
            {
                // Очищаем контекст после применения: если потребуется, надо будет задать пароль ещё раз
                session.RemovePasswordContext(context);
            }
        }
    }
}
