/*
 * Handles load-key-with-password. The context named by CONTEXT_ID must exist and hold a password,
 * and the session loads the key with it and the WEAK_PASSWORD flag. The context is removed in
 * every case. On success the reply holds the active key's certificate DN and its KeyId.
 */
using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using static GARDELIX.SessionMethods.SessionMethods_loc;

namespace GARDELIX.SessionMethods
{
    // Загрузить выбранный ключ в сессию с паролем из ранее заданного контекста
    [SessionMethod("load-key-with-password")]
    class LoadKeyWithPassword : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string context_id = getString("CONTEXT_ID");

            PasswordContext context = session.GetPasswordContext(context_id);
            if (context == null)
                throw new GARDELIXException(LS(I.ERR_NO_PASSWORD_CONTEXT), null);

            if (context.Password == null)
            {
                Shared.Log("В контексте нет пароля");
                throw new GARDELIXException(LS(I.ERR_NO_PASSWORD_CONTEXT), null);
            }

            bool weakPassword = getBool("WEAK_PASSWORD");

            try
            {
                session.LoadKeyWithPassword(context, weakPassword);
            }
            finally
            {
                // Очищаем контекст после применения: если потребуется, надо будет задать пароль ещё раз
                session.RemovePasswordContext(context);
            }

            // This reads session.activeKey, which the successful load above is expected to have
            // set. By this point the password context is already gone.
            CertificateParser parser = new CertificateParser(session.activeKey.Certificate);
            // The parser's DN text is spliced into a JSON array literal, so it must already be
            // comma-separated JSON values. Text that does not parse makes the call throw.
            var distinguishedName = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>("{DN:[" + parser.DN + "]}");
            distinguishedName.Add("KEY_ID", session.activeKey.Container.KeyId);

            return distinguishedName;
        }
    }
}
