using Newtonsoft.Json.Linq;
using System;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.SessionMethods
{
    // Загрузить выбранный ключ в сессию и запросить пароль; если пароль был ранее
    // загружен в кэш, работать будет без показа окна с просьбой пароля
    // (вызывает комбинацию pre-load и load-with-password для случаев,
    //  когда не нужно задавать слабый пароль из диалогового окна)
    [SessionMethod("load-key")]
    class LoadKey : BrowserSessionMethod
    {
        /// <summary>
        /// Creates a context and asks for the password, with a 50-second deadline, then loads the
        /// key; the context is removed afterwards even when loading fails.
        /// </summary>
        public override JToken doProcessMessage()
        {
            string context_id = session.NewPasswordContext(UserId);

            var context = session.GetPasswordContext(context_id);

            try
            {
                session.PreLoadKeyAskPassword(context, DateTime.Now.AddSeconds(50));
                session.LoadKeyWithPassword(context);
            }
            finally
            {
                // Очищаем контекст после применения: если потребуется, надо будет задать пароль ещё раз
                session.RemovePasswordContext(context);
            }

            CertificateParser parser = new CertificateParser(session.activeKey.Certificate);
            // The DN text is wrapped as "{DN:[...]}", so parser.DN must be a comma-separated list
            // of JSON values.
            var distinguishedName = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>("{DN:[" + parser.DN + "]}");
            distinguishedName.Add("KEY_ID", session.activeKey.Container.KeyId);

            return distinguishedName;
        }
    }
}
