/*
 * Holds the Russian and English texts for the prompts and errors about key loading, passwords,
 * tokens and certificates, and returns the text for the current interface language. LS reads the
 * language from LocalizableForm on every call. A change of language therefore applies to the next
 * lookup without rebuilding the tables. Where a text carries a placeholder, the caller formats it.
 */
using System.Collections.Generic;

namespace GARDELIX
{
    class BrowserSession_loc
    {
        /// <summary>
        /// String identifiers. Every member has an entry in both the RU and the EN table below, so
        /// a lookup by any member finds a text in either language.
        /// </summary>
        internal enum I
        {
            STR_LOAD_KEY,
            STR_ENTER_PASSWORD,
            ERR_KEY_NOT_FOUND,
            ERR_KEY_IS_NOT_ATTACHED,
            ERR_NO_CERTIFICATE,
            ERR_KEY_IS_NOT_LOADED,
            ERR_NO_TOKEN_SELECTED,
            ERR_NO_EMPTY_SLOTS,
            ERR_NO_DISK_SELECTED,
            STR_NEW_KEY_PASSWORD,
            STR_OLD_KEY_PASSWORD,
            STR_NEW_KEY_CREATION,
            STR_CHANGE_PASS_NEW_PASS,
            STR_CHANGE_PASS,
            STR_TOKEN_PASSWORD,
            ERR_CREATE_CSR,
            ERR_NO_CHANGE_UKEP,
            ERR_TOKEN_IS_BLOCKED,
        }

        /// <summary>
        /// The outer key is the language and the inner key is the string id. The tables are built
        /// once, when the class is first used, and are only read afterwards. ERR_KEY_NOT_FOUND
        /// contains a {0} placeholder that needs string.Format with the key identifier.
        /// </summary>
        static readonly Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
        {
            {
                Language.RU, new Dictionary<I, string>
                {
                    {I.STR_LOAD_KEY, "Загрузка ключа ЭП"},
                    {I.STR_ENTER_PASSWORD, "Введите пароль ключа ЭП"},
                    {I.ERR_KEY_NOT_FOUND, "В приложении не найден ключ с идентификатором {0}"},
                    {I.ERR_KEY_IS_NOT_ATTACHED, "Ключевой носитель не подключен к компьютеру"},
                    {I.ERR_NO_CERTIFICATE, "Для этого ключа отсутствует сертификат ЭП" },
                    {I.ERR_KEY_IS_NOT_LOADED, "Ключ ЭП не загружен" },
                    {I.ERR_NO_TOKEN_SELECTED, "Пользователь не выбрал токен" },
                    {I.ERR_NO_EMPTY_SLOTS, "На токене нет свободных слотов для нового ключа" },
                    {I.ERR_NO_DISK_SELECTED, "Пользователь не выбрал диск для ключа" },
                    {I.STR_NEW_KEY_PASSWORD, "Пароль нового ключа ЭП" },
                    {I.STR_OLD_KEY_PASSWORD, "Пароль старого ключа ЭП" },
                    {I.STR_NEW_KEY_CREATION, "Создание нового ключа ЭП" },
                    {I.STR_TOKEN_PASSWORD, "Пароль доступа к токену" },
                    {I.ERR_CREATE_CSR, "Ошибка при создании запроса на сертификат" },
                    {I.ERR_NO_CHANGE_UKEP, "Не могу поменять пароль на этом ключе" },
                    {I.STR_CHANGE_PASS, "Изменение пароля ключа ЭП" },
                    {I.STR_CHANGE_PASS_NEW_PASS, "Введите новый пароль ключа ЭП" },
                    {I.ERR_TOKEN_IS_BLOCKED, "Токен заблокирован"}
                }
            },
            {
                Language.EN, new Dictionary<I, string>
                {
                    {I.STR_LOAD_KEY, "Accessing the key"},
                    {I.STR_ENTER_PASSWORD, "Enter the password for the key"},
                    {I.ERR_KEY_NOT_FOUND, "No key with ID {0} found in the application" },
                    {I.ERR_KEY_IS_NOT_ATTACHED, "The key media is not connected to the computer"},
                    {I.ERR_NO_CERTIFICATE, "There is no digital signature certificate for this key" },
                    {I.ERR_KEY_IS_NOT_LOADED, "Digital signature key not loaded" },
                    {I.ERR_NO_TOKEN_SELECTED, "The user has not selected a token" },
                    {I.ERR_NO_EMPTY_SLOTS, "There are no free slots on the token for a new key" },
                    {I.ERR_NO_DISK_SELECTED, "The user has not selected a disk for the key" },
                    {I.STR_NEW_KEY_PASSWORD, "Password for the new key" },
                    {I.STR_OLD_KEY_PASSWORD, "Password for the old key" },
                    {I.STR_NEW_KEY_CREATION, "Creating a new digital signature key" },
                    {I.STR_TOKEN_PASSWORD, "Token access password" },
                    {I.ERR_CREATE_CSR, "Error creating certificate request" },
                    {I.ERR_NO_CHANGE_UKEP, "Cannot change password for this key" },
                    {I.STR_CHANGE_PASS, "Changing the password" },
                    {I.STR_CHANGE_PASS_NEW_PASS, "New password for the key" },
                    {I.ERR_TOKEN_IS_BLOCKED, "The token is blocked"}
                }
            }
        };

        /// <summary>
        /// Получить строку на языке в зависимости от текущего языка.
        /// Язык задается в LocalizableForm.language пользовательский интерфейс / утилитой через SetLanguage
        /// По умолчанию это будет русский.
        /// </summary>
        /// <param name="id">Идентификатор строки</param>
        /// <returns>Строка на текущем языке</returns>
        public static string LS(I id)
        {
            // NO_LANGUAGE falls back to RU, so the Russian text is returned until a language is
            // set. With EN set, LS(I.ERR_TOKEN_IS_BLOCKED) gives "The token is blocked".
            Language lang = LocalizableForm.language == Language.NO_LANGUAGE ? Language.RU : LocalizableForm.language;
            // If the language has no table here, that is any value other than RU, EN or
            // NO_LANGUAGE, the dictionary indexer throws KeyNotFoundException.
            return strings[lang][id];
        }
    }
}
