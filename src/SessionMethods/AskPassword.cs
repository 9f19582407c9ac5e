/*
 * Answers an ask-password request by looking up the password context named by CONTEXT_ID and
 * passing it to one of three session steps, each with a deadline 50 seconds ahead. ChangePassword
 * is checked first, so a context with both flags set goes to the change-password step. It then
 * returns the SHA-256 of the context's password, UTF-8 encoded and converted to text by
 * Utils.ByteArrayToString.
 */
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.SessionMethods;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;
using System.Text;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("ask-password")]
    class AskPassword: BrowserSessionMethod
    {
        /// <summary>
        /// Обрабатывает запрос клиента.
        /// 
        /// </summary>
        /// <returns></returns>
        public override JToken doProcessMessage()
        {
            // The true flag makes getString throw a GARDELIXException when CONTEXT_ID is absent or
            // null, so contextId is never null below.
            string contextId = this.getString("CONTEXT_ID", true);
            PasswordContext passwdContext = this.session.GetPasswordContext(contextId);
            if (passwdContext == null) throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT));

            if (passwdContext.ChangePassword)
            {
                Shared.Log("change-password-ask");
                this.session.ChangePasswordAsk(passwdContext, DateTime.Now.AddSeconds(50));
            }
            else
            {
                if (passwdContext.NewPassword)
                {
                    Shared.Log("create-csr-ask");
                    this.session.CreateCSRAskPassword(passwdContext, DateTime.Now.AddSeconds(50));
                }
                else
                {
                    Shared.Log("preload-key-ask");
                    this.session.PreLoadKeyAskPassword(passwdContext, DateTime.Now.AddSeconds(50));
                }
            }

            // The hash is taken after the session step returns, so it reflects whatever Password
            // the context holds at that point.
            SHA256Managed sha256 = new SHA256Managed();
            byte[] bPassword = UTF8Encoding.UTF8.GetBytes(passwdContext.Password.CopyText());
            var passwordHash = Utils.ByteArrayToString(sha256.ComputeHash(bPassword));

            // Теперь запишем поверх пароля в памяти мусор
            System.Random random = new Random();
            random.NextBytes(bPassword);

            // ToUpper means the client always receives HASH_RESULT in upper case, whatever case
            // ByteArrayToString produces.
            return new JObject()
            {
                { "HASH_RESULT", passwordHash.ToUpper() }
            };
        }
    }
}
