/*
 * Handles pre-open-session, the step before open-session. It refuses an already open session,
 * switches the interface language and issues a fresh session token. open-session later compares
 * that token with the signed one.
 */
using Newtonsoft.Json.Linq;
using GARDELIX.Data;
using static GARDELIX.SessionMethods.SessionMethods_loc;

namespace GARDELIX.SessionMethods
{
    // Переключиться на указанный язык и выдать токен для открытия сессии
    [SessionMethod("pre-open-session")]
    class PreOpenSession : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            if (session.isOpen)
                throw new GARDELIXException(LS(I.ERR_SESSION_ALREADY_OPEN), "SESSION_ALREADY_OPEN");

            string lang = getString("interface-language", false)?.ToUpper();
            Language lng;
            // A missing or unknown interface-language, or NO_LANGUAGE, falls back to RU. The value
            // is uppercased first, so lowercase input matches uppercase member names.
            if (!System.Enum.TryParse(lang, out lng) || lng == Language.NO_LANGUAGE)
            {
                lng = Language.RU;
            }
            Shared.Log("Переключаюсь на язык " + lng.ToString());
            LocalizableForm.SetLanguage(lng);

            // Генерируем новый токен для этой сессии
            session.GenerateNewSessionToken();

            // Besides the token, the reply carries the extension version, update information and
            // the driver version string from Shared.
            return new JObject
            {
                {
                    "token", session.sessionToken
                }, {
                    "version", Shared.Version
                }, {
                    "have_update", Shared.UpdateVersion
                }, {
                    "RUTOKEN_DRIVER_VERSION", Shared.strRutokenDriverVersion
                }
            };
        }
    }
}
