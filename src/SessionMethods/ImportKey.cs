using Newtonsoft.Json.Linq;
using GARDELIX;
using System;
using System.IO;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Passwords;
using System.Windows.Forms;
using GARDELIX.Forms;
using static GARDELIX.SessionMethods.SessionMethods_loc;


namespace GARDELIX.SessionMethods
{
    // Импортировать ключ старого формата
    [SessionMethod("import-legacy-key")]
    class ImportKey : BrowserSessionMethod
    {
        /// <summary>
        /// If GARDELIX_USER_ID is given, an already enumerated key is converted to the new format;
        /// if not, the user picks an old-format key folder on disk.
        /// </summary>
        public override JToken doProcessMessage()
        {
            string user_id = getString("GARDELIX_USER_ID", false);
            if (user_id != null)
            {
                string legacy_user_id = getString("GARDELIX_LEGACY_USER_ID");
                string legacy_user_name = getString("GARDELIX_LEGACY_USER_NAME");

                KeyInstance keyInstance;
                // The key is looked up by UserId, while the new configuration is built from the
                // GARDELIX_USER_ID field.
                BrowserSession.keys.TryGetValue(UserId, out keyInstance);
                if (keyInstance == null)
                    throw new GARDELIXException(LS(I.ERR_KEY_NOT_FOUND), "KEY_NOT_FOUND");

                KeyConfig keycfg = new KeyConfig();
                keycfg.UserId = user_id;
                keycfg.LegacyUserId = legacy_user_id;
                keycfg.UserName = legacy_user_name;
                keycfg.KeySerial = keyInstance.Container.Serial;

                bool checked_password = false;

                // Keeps asking until the password checks out; each wrong password is evicted from
                // the cache so that the next request prompts again.
                while (!checked_password)
                {
                    // запрашиваем у пользователя новый пароль от ключа (для сохранения в новый формат контейнера)
                    MaskedBuffer password = session.GetPassword(user_id, keyInstance.IsHardware, DateTime.Now.AddMinutes(30));

                    // A blocked token ends the loop with an error instead of prompting forever.
                    if (password == Shared.mbTokenIsBlocked)
                        throw new GARDELIXException(LS(I.ERR_TOKEN_IS_BLOCKED), "TOKEN_IS_BLOCKED");

                    // проверяем
                    checked_password = keyInstance.CheckPassword(password);

                    // если неверный - выбрасываем и повторяем
                    if (!checked_password)
                        session.cache.Evict(user_id);
                }

                keyInstance.CryptoProvider.ImportExistingKey(keycfg);

                var container = keyInstance.Container;
                // A legacy id longer than 6 characters is replaced by UserId; a shorter one is
                // kept as the container's user id.
                container.UserId = legacy_user_id.Length > 6 ? UserId : legacy_user_id;
                container.UserName = legacy_user_name;
                container.Persist();
            }
            else
                ImportOldKey();
            return new JObject();
        }

        /// <summary>
        /// Finds an old-format key in a folder chosen by the user, imports it through its crypto
        /// provider and returns the key from the refreshed table.
        /// </summary>
        private KeyInstance ImportOldKey()
        {
            // смотрим, нет ли где рядом ключа со старым форматом
            string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string[] banks = { "", "ralvovio", "galrivan", "bellalor", "welrozo", "eldavan" };
            string strRootFolder = null;

            // Each existing folder overwrites the previous one, so the last match in the list
            // becomes the starting folder; with no match it stays null.
            foreach (string bank in banks)
                if (Directory.Exists(Path.Combine(appdata, bank, "gardelix", "keys")))
                    strRootFolder = Path.Combine(
                        appdata,
                        bank,
                        "gardelix",
                        "keys"
                    );

            string keypath = UI.BrowseForFolder(strRootFolder, LS(I.STR_IMPORT_KEY), LS(I.STR_SELECT_DIRECTORY));

            if (keypath == null)
                throw new GARDELIXException(LS(I.ERR_USER_REFUSED), "CANCELED_BY_USER");


            if (!File.Exists(Path.Combine(keypath, "key.cfg")))
                throw new GARDELIXException(LS(I.ERR_NO_KEY_IN_DIR));

            // если там есть ключ со старым форматом, то считываем его конфиг
            KeyConfig keyConfig = new KeyConfig(Path.Combine(keypath, "key.cfg"));

            // A null KeyId means the configuration file could not be parsed.
            if (keyConfig.KeyId == null) // не смогли разобрать конфиг
                throw new GARDELIXException(LS(I.ERR_CONFIG_NO_ID));

            CryptoProviderType CPType = CryptoProviderType.Unknown;
            // The provider name is matched against the enum ignoring case; an unknown name stops
            // the import.
            if (!Enum.TryParse(keyConfig.KeyCryptoProviderType, true, out CPType))
                throw new GARDELIXException(String.Format(LS(I.ERR_UNSUPP_CRYPTOPROVIDER), keyConfig.KeyCryptoProviderType));


            // просим браузерную сессию пересканировать носители ключей и проверяем наличие уже искомого идентификатора 
            session.EnumerateKeys();

            KeyInstance keyInstance;
            BrowserSession.keys.TryGetValue(keyConfig.UserId, out keyInstance);

            if (keyInstance == null) // интересующего пользователя действительно нет в имеющейся коллекции, можно импортировать
            {
                ICryptoProvider cryptoinstance = CryptoRegistry.GetInstance(CPType);
                try
                {
                    cryptoinstance.ImportExistingKey(keyConfig);
                }
                catch (Exception e)
                {
                    // Provider errors are rewrapped with their message; any other exception
                    // propagates unchanged.
                    if (e is CryptoProviderException)
                        throw new GARDELIXException(e.Message);
                    else
                        throw;
                }
                
                // просим браузерную сессию пересканировать носители ключей
                session.EnumerateKeys();
                // возвращаем результат операции - новый ключ или бросаем ошибку, дабы обозначить случившуюся пробему
                BrowserSession.keys.TryGetValue(keyConfig.UserId, out keyInstance);
                // The result may be null if the rescan does not find the imported key.
                return keyInstance;
            }
            else
                throw new GARDELIXException(LS(I.ERR_ALREADY_AVAILABLE));
        }

    }
}
