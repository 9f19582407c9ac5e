using System.Collections.Generic;

namespace GARDELIX.Forms
{
    class InsertMediaForm_loc
    {
        public enum I
        {
            STR_WINDOW_TITLE,
            STR_BOX_TEXT,
            STR_PROMPT,
            STR_BTN_CANCEL,
            /// <summary>
            /// This entry carries a {0} placeholder, unlike the flash-drive text, so it has to be
            /// formatted before it is shown.
            /// </summary>
            STR_INSERT_TOKEN,
            STR_INSERT_FLASH,
        }

        public static string LS(I id)
        { return strings[LocalizableForm.language][id]; }
        public static Dictionary<Language, Dictionary<InsertMediaForm_loc.I, string>> strings = new Dictionary<Language, Dictionary<InsertMediaForm_loc.I, string>>
        {
            {Language.RU, new Dictionary<I, string>
            {
                { I.STR_WINDOW_TITLE, "Ключ электронной подписи"},
                { I.STR_BOX_TEXT, "Не подключен носитель ключа ЭП"},
                { I.STR_PROMPT, "Подключите носитель с серийным номером"},
                { I.STR_BTN_CANCEL, "Отмена"},
                { I.STR_INSERT_TOKEN, "Вставьте токен {0} с ключом"},
                { I.STR_INSERT_FLASH, "Вставьте флеш-накопитель с ключом"},
            }},
            {Language.EN, new Dictionary<I, string>
            {
                { I.STR_WINDOW_TITLE, "Digital signature key" },
                { I.STR_BOX_TEXT,     "The token is not attached" },
                { I.STR_PROMPT,       "Insert the token with serial number"},
                { I.STR_BTN_CANCEL,   "Cancel" },
                { I.STR_INSERT_TOKEN, "Insert token {0} with the key" },
                { I.STR_INSERT_FLASH, "Insert flash drive with the key"},
            }},
        };

    }
}
