using System.Collections.Generic;
using System.Windows.Forms;
using GARDELIX.CryptoProviders;
using static GARDELIX.LocalizableForm;
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    class SessionMethods_loc
    {
        static readonly Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
        {
            { Language.RU, new Dictionary<I, string> 
            { 
                { I.ERR_INCOMPATIBLE_PARAM_TYPE, "Несовместимый тип параметра {0}"},
                { I.ERR_NO_PARAMETER, "В параметре запроса отсутствует {0}"},
                { I.ERR_NO_OPEN_SESSION, "Сессия не открыта"},
                { I.ERR_UNKNOWN_CRYPTOPROVIDER, "Неизвестный крипто провайдер"},
                { I.ERR_NO_TOKEN_SELECTED, "Пользователь не выбрал токен" },
                { I.ERR_NO_EMPTY_SLOTS, "На токене нет свободных слотов для нового ключа" },
                { I.ERR_NO_DISK_SELECTED, "Пользователь не выбрал диск для ключа" } ,
                { I.STR_NEW_KEY_CREATION, "Создание нового ключа ЭП" },
                { I.STR_TOKEN_PASSWORD, "Пароль доступа к токену" },
                { I.STR_NEW_KEY_PASSWORD, "Пароль нового ключа ЭП" },
                { I.STR_OLD_KEY_PASSWORD, "Пароль старого ключа ЭП" },
                { I.ERR_FAILED_TO_DELETE_KEY, "Не удалось удалить ключ с идентификатором {0}"},
                { I.ERR_KEY_NOT_FOUND, "Указанный ключ отсутствует" },
                { I.STR_IMPORT_KEY, "Импорт ключа ЭП" },
                { I.STR_SELECT_DIRECTORY, "Выберите или укажите каталог, в котором находится существующий ключ ЭП" },
                { I.ERR_USER_REFUSED, "Пользователь отказался от импорта" },
                { I.ERR_NO_KEY_IN_DIR, "В выбранном каталоге нет ключа ЭП" },
                { I.ERR_CONFIG_NO_ID, "Ошибка при чтении параметров, не указан идентификатор ключа" },
                { I.ERR_UNSUPP_CRYPTOPROVIDER, "Неподдерживаемый тип криптопровайдера {0}" },
                { I.ERR_ALREADY_AVAILABLE, "Выбранный ключ уже доступен для использования на этом компьютере" },
                { I.ERR_UNSUPP_METHOD, "Неподдерживаемый метод" },
                { I.ERR_OPEN_SESSION, "Ошибка установления сессии" },
                { I.ERR_INVALID_SIGNATURE, "Ошибка проверки подписи: {0}"},
                { I.ERR_SESSION_PARAMS, "Ошибка параметров сессии"},
                { I.ERR_SESSION_ALREADY_OPEN, "Сессия уже открыта"},
                { I.ERR_USER_REFUSED_1C, "Пользователь отказался от выбора каталога" },
                { I.ERR_INVALID_SIGNATURE1, "Подпись не верна" },
                { I.ERR_INVALID_TOKEN, "Неверный токен" },
                { I.ERR_UPDATING_CA, "Ошибка обновления сертификатов УЦ" },
                { I.ERR_UPDATING_CRLS, "Ошибка обновления списка отмены сертификатов УЦ" },
                { I.ERR_INVALID_FORMAT, "Неверный формат" },
                { I.ERR_NO_PASSWORD_CONTEXT, "Не заполнен служебный контекст" },
                { I.ERR_TOKEN_IS_BLOCKED, "Токен заблокирован" }
            } 
        },
            { Language.EN, new Dictionary<I, string> 
            { 
                { I.ERR_INCOMPATIBLE_PARAM_TYPE, "Incompatible parameter type {0}"},
                { I.ERR_NO_PARAMETER, "Missing {0} in request parameter"},
                { I.ERR_NO_OPEN_SESSION, "Session is not opened" },
                { I.ERR_UNKNOWN_CRYPTOPROVIDER, "Unknown crypto provider" },
                { I.ERR_NO_TOKEN_SELECTED, "The user has not selected a token" },
                { I.ERR_NO_EMPTY_SLOTS, "There are no free slots on the token for a new key" },
                { I.ERR_NO_DISK_SELECTED, "The user has not selected a disk for the key" } ,
                { I.STR_NEW_KEY_CREATION, "Creating a new digital signature key" },
                { I.STR_TOKEN_PASSWORD, "Token access password" },
                { I.STR_NEW_KEY_PASSWORD, "Password for the new key" },
                { I.STR_OLD_KEY_PASSWORD, "Password for the old key" },
                { I.ERR_FAILED_TO_DELETE_KEY, "Unable to delete key with ID {0}"},
                { I.ERR_KEY_NOT_FOUND, "The specified key is missing" },
                { I.STR_IMPORT_KEY, "Importing a digital signature key" },
                { I.STR_SELECT_DIRECTORY, "Select or specify the directory with the existing key" },
                { I.ERR_USER_REFUSED, "The user refused to import" },
                { I.ERR_NO_KEY_IN_DIR, "There is no key in the selected directory" },
                { I.ERR_CONFIG_NO_ID, "Error reading parameters, key identifier not specified" },
                { I.ERR_UNSUPP_CRYPTOPROVIDER, "Unsupported crypto provider type {0}" },
                { I.ERR_ALREADY_AVAILABLE, "The selected key is already available for use on this computer" },
                { I.ERR_UNSUPP_METHOD, "Unsupported method" },
                { I.ERR_OPEN_SESSION, "Error establishing session" },
                { I.ERR_INVALID_SIGNATURE, "Signature verification error: {0}"},
                { I.ERR_SESSION_PARAMS, "Session parameters error"},
                { I.ERR_SESSION_ALREADY_OPEN, "The session is already open"},
                { I.ERR_USER_REFUSED_1C, "The user has declined to select a directory" },
                { I.ERR_INVALID_SIGNATURE1, "Incorrect signature" },
                { I.ERR_INVALID_TOKEN, "Incorrect token" },
                { I.ERR_UPDATING_CA, "Error updating CA certificates" },
                { I.ERR_UPDATING_CRLS, "Error updating certificate revocation lists" },
                { I.ERR_INVALID_FORMAT, "Invalid format" },
                { I.ERR_NO_PASSWORD_CONTEXT, "The system context is not opened" },
                { I.ERR_TOKEN_IS_BLOCKED, "The token is blocked" }
            }
            },
        };

        /// <summary>
        /// Identifiers of the localized texts. A new member needs an entry in both tables, or LS
        /// throws KeyNotFoundException for it.
        /// </summary>
        internal enum I
        {
            /// <summary>
            /// Its text carries a {0} placeholder that the caller fills.
            /// </summary>
            ERR_INCOMPATIBLE_PARAM_TYPE,
            ERR_NO_PARAMETER,
            ERR_NO_OPEN_SESSION,
            ERR_UNKNOWN_CRYPTOPROVIDER,
            ERR_NO_TOKEN_SELECTED,
            ERR_NO_EMPTY_SLOTS,
            ERR_NO_DISK_SELECTED,
            /// <summary>
            /// The STR_ members are titles and labels rather than error messages.
            /// </summary>
            STR_NEW_KEY_CREATION,
            STR_TOKEN_PASSWORD,
            STR_NEW_KEY_PASSWORD,
            STR_OLD_KEY_PASSWORD,
            /// <summary>
            /// Its text carries a {0} placeholder for the key identifier.
            /// </summary>
            ERR_FAILED_TO_DELETE_KEY,
            ERR_KEY_NOT_FOUND,
            STR_IMPORT_KEY,
            STR_SELECT_DIRECTORY,
            ERR_USER_REFUSED,
            ERR_NO_KEY_IN_DIR,
            ERR_CONFIG_NO_ID,
            ERR_UNSUPP_CRYPTOPROVIDER,
            ERR_ALREADY_AVAILABLE,
            ERR_UNSUPP_METHOD,
            /// <summary>
            /// ERR_INVALID_SIGNATURE has a {0} placeholder for the error text.
            /// ERR_INVALID_SIGNATURE1 is a fixed message that UpdateCAs and UpdateCRLs raise when
            /// Shared.CheckSignature fails.
            /// </summary>
            ERR_INVALID_SIGNATURE,
            ERR_OPEN_SESSION,
            ERR_SESSION_PARAMS,
            ERR_SESSION_ALREADY_OPEN,
            /// <summary>
            /// Set1CPath throws this when Integrate1C returns a null path. It is distinct from
            /// ERR_USER_REFUSED, whose text is about refusing an import.
            /// </summary>
            ERR_USER_REFUSED_1C,
            ERR_INVALID_SIGNATURE1,
            ERR_INVALID_TOKEN,
            /// <summary>
            /// UpdateCAs and UpdateCRLs report every failure of their signature and token checks
            /// under these two texts.
            /// </summary>
            ERR_UPDATING_CA,
            ERR_UPDATING_CRLS,
            /// <summary>
            /// UpdateCRLs uses this for a non-object zip element and for a zip name that resolves
            /// outside the working directory.
            /// </summary>
            ERR_INVALID_FORMAT,
            ERR_NO_PASSWORD_CONTEXT,
            ERR_TOKEN_IS_BLOCKED
        }

        /// <summary>
        /// Returns the text for id in the current language, with NO_LANGUAGE falling back to RU.
        /// Any other language value without a table here makes the outer lookup throw
        /// KeyNotFoundException.
        /// </summary>
        public static string LS (I id)
        {

            // Example: with EN set, LS(I.ERR_INVALID_TOKEN) returns "Incorrect token". With
            // NO_LANGUAGE set, it returns the RU entry.
            return strings[LocalizableForm.language == Language.NO_LANGUAGE
                ? Language.RU : LocalizableForm.language][id];
        }
    }
}
