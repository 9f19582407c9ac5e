/*
 * Sets the interface language from "interface-language" and returns an empty object.
 */
using GARDELIX.CryptoProviders;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("set-language")]
    class SetLanguage : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            // If getString returns null, ?. keeps it null and TryParse fails. A null, an unknown
            // name or NO_LANGUAGE all give RU. For example, "en" becomes "EN" and parses.
            string sLanguage = getString("interface-language",true)?.ToUpper();
            LocalizableForm.Language language;
            if (!System.Enum.TryParse(sLanguage, out language) ||
                language == LocalizableForm.Language.NO_LANGUAGE)
            {
                language = LocalizableForm.Language.RU;
            }
            Shared.Log(string.Format("Переключаюсь на язык {0}", language));
            LocalizableForm.SetLanguage(language);

            return new JObject();
        }
    }
}
