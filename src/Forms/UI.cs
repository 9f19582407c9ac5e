/*
 * Static entry points that show the program's modal dialogs (password prompt, crypto provider
 * choice, device choice, media insertion, signing preview, folder browser, weak-password warning
 * and blocked-token notice) and turn their outcome into a return value. Each method builds and
 * shows its form inside NativeMessagingHost.InvokeOnUIThread, then reads the captured form and
 * DialogResult after that call returns. Success is usually a null string, and anything else is the
 * form's Error text. A lock-guarded list of batch IDs, filled by AddNoPreviewBatchId and emptied
 * by EndAsyncBatch, lets ShowPreview skip the preview for those batches. Error texts owned here
 * come from a small RU/EN table keyed by the current form language.
 */
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Forms;
using GARDELIX.Passwords;
using GARDELIX.Tokens;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
    class UI
    {
        /// <summary>
        /// Номера batch`ей, связанных с асинхронными однострочными подписями 
        /// (у них окон подтверждения нет, только автоматическое)
        /// Но если пришла синхронная операция (асинхронная подпись/проверка
        /// будет выполняться не своим потоком, а главным), то выводится окно
        /// После вывода окна номер удаляется из этого списка 
        /// </summary>
        readonly static List<string> NoPreviewBatchIDs = new List<string>();
        /// <summary>
        /// Guards every read and write of NoPreviewBatchIDs, because List&lt;T&gt; itself is not
        /// synchronized.
        /// </summary>
        static object locker = new object();

        /// <summary>
        /// Extracted once from the executing assembly's file and held in a static field, so the
        /// same icon handle is reused by every form.
        /// </summary>
        static Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);        
        /// <summary>
        /// Exposes the icon handle as an int for the WindowsAPI.SetClassLong call in form Shown
        /// handlers, as in WeakPasswordForm.
        /// </summary>
        public static int Icon { get { return icon.Handle.ToInt32(); } }

        /// <summary>
        /// Запрос пароля от хранилища ключей
        /// </summary>
        /// <param name="Caption">Заголовок окна</param>
        /// <param name="Prompt">Текст вопроса</param>
        /// <param name="Hardware">Аппаратный токен или нет</param>
        /// <param name="NewKey">Является ли запрос исключительно в целях фиксации пароля
        /// при создании нового ключа</param>
        /// <param name="Deadline">Крайний срок ожидания</param>
        /// <returns>Код ошибки или null, если все прошло успешно</returns>
        public static string GetPassword(string Caption, string Prompt,
            DateTime Deadline, out MaskedBuffer password,
            bool NewKey = false, bool Hardware = false,
            PasswordPolicy Policy = null, bool ChangePasswordInit = false, CryptoContext context = null)
        {
            PasswordForm form = null;
            password = null;
            DialogResult result = DialogResult.None;
            // Fallback count used when there is no context, no container or no registered
            // provider; any nonzero value lets the dialog open, and the count is passed on to
            // PasswordForm.
            int attempts = 10;
            if (context != null && context.Container != null)
            {
                ICryptoProvider provider = CryptoRegistry.GetInstance(context.Container.Type);
                if (provider != null)
                {
                    attempts = provider.GetRemainingPasswordAttempts(context);
                }
            }
            // With zero attempts left the user sees the blocked-token notice instead of a prompt.
            // The method still returns null (success) with the shared blocked marker as the
            // password, so callers must compare against Shared.mbTokenIsBlocked rather than rely
            // on the return code.
            if (attempts == 0)
            {
                TokenIsBlocked();
                password = Shared.mbTokenIsBlocked;
                return null;
            }            
            // form and result are captured by the closure and read as soon as InvokeOnUIThread
            // returns.
            NativeMessagingHost.InvokeOnUIThread(() =>
            {
                form = new PasswordForm(Caption, Prompt, Hardware, NewKey, Deadline, Policy, ChangePasswordInit, attempts);
                result = form.ShowDialog();
            });
            // Any result other than OK, such as cancel or timeout, returns the form's Error and
            // leaves password null.
            if (result == DialogResult.OK)
            {
                password = form.Password;
                return null;
            }
            else
                return form.Error;
        }

        public static string SelectCryptoProvider(List<string> list, DateTime deadline, out CryptoProviderType type)
        {
            DialogResult result;
            type = CryptoProviderType.Unknown;
            SelectCryptoProviderForm form = null;
            // A null list is rejected before any dialog. An empty list is not rejected and reaches
            // the dialog with no entries.
            if (list == null)
                return LS(I.ERR_INCORRECT_PARAMETER);

            // Each entry is normalized to a provider display name: first as a registry alias, then
            // as an enum member name (Enum.TryParse also accepts numeric strings), otherwise as an
            // exact, case-sensitive display name. Entries matching none of these are dropped, so
            // [known alias, unknown text] becomes a one-item list.
            List<string> fixedList = new List<string>();
            foreach (var entry in list)
            {
                CryptoProviderType providerType;
                if (CryptoRegistry.Aliases.TryGetValue(entry, out providerType))
                {
                    CryptoProviderInfo info;
                    if (CryptoRegistry.CryptoProviders.TryGetValue(providerType, out info))
                        fixedList.Add(info.Name);
                }
                else if (Enum.TryParse(entry, out providerType))
                {
                    CryptoProviderInfo info;
                    if (CryptoRegistry.CryptoProviders.TryGetValue(providerType, out info))
                        fixedList.Add(info.Name);
                }
                else
                {
                    // Checks every registered provider, so a display name shared by several
                    // providers is added once per match.
                    foreach (var provider in CryptoRegistry.CryptoProviders.Values)
                    {
                        if (provider.Name.Equals(entry))
                            fixedList.Add(entry);
                    }
                }
            }
            list = fixedList;
            Shared.Log("Список криптопровайдеров, доступных к выбору в интерфейсе: " + String.Join(",", list.ToArray()));
            // Exactly one candidate skips the dialog. The name is mapped back to a type, and
            // Unknown is reported as an error.
            if (list.Count == 1)
            {
                type = CryptoRegistry.ByName(list[0]);
                return type == CryptoProviderType.Unknown ? LS(I.ERR_UNKNOWN_CRYPTOPROVIDER) : null;
            }
            else
                result = DialogResult.None;

            NativeMessagingHost.InvokeOnUIThread(() =>
            {
                form = new SelectCryptoProviderForm(list, deadline);
                result = form.ShowDialog();
            });
            // type is read from the form only on OK. Otherwise it stays Unknown and the form's
            // Error is returned.
            if (result == DialogResult.OK)
            {
                type = form.ProviderType;
                return type == CryptoProviderType.Unknown ? LS(I.ERR_UNKNOWN_CRYPTOPROVIDER) : null;
            }
            else
                return form.Error;
        }

        /// <summary>
        /// Выбор устройства хранения ключа
        /// </summary>
        public static string SelectDevice(CryptoProviderType type, DateTime deadline, 
            out string disk, out PhysicalToken token)
        {            
            // The form's Token or Disk is copied out according to the provider's Hardware flag
            // even when the dialog was not confirmed. Only the return value (null on OK, otherwise
            // form.Error) signals success. type must be a key of CryptoRegistry.CryptoProviders,
            // since the indexer is used directly.
            SelectDeviceForm form = null;
            DialogResult result = DialogResult.None;
            NativeMessagingHost.InvokeOnUIThread(() =>
            {
                form = new SelectDeviceForm(type, deadline);
                result = form.ShowDialog();
            });

            // если выбран физический токен, то возвращаем ссылку на Token.
            if (CryptoRegistry.CryptoProviders[type].Hardware)
            {
                token = form.Token;
                disk = null;
            }
            else
            {
                disk = form.Disk;
                token = null;
            }
            return result == DialogResult.OK ? null : form.Error;
        }

        /// <summary>
        /// Проверка наличия диска с ключом
        /// </summary>
        public static bool MediaPresent(KeyInstance key, DateTime deadline)
        {
            DialogResult result;
            InsertMediaForm form = null;
            // The media check runs first with no UI. The insert dialog appears only when that
            // check fails, and true is returned only if the user confirms with OK.
            if (InsertMediaForm.MediaPresent(key))
                return true;

            result = DialogResult.None;
            NativeMessagingHost.InvokeOnUIThread(() =>
            {
                form = new InsertMediaForm(key, deadline);
                result = form.ShowDialog();
            });
            return result == DialogResult.OK;
        }

        /// <summary>
        /// Вывод предварительного просмотра
        /// </summary>
        public static string ShowPreview(DataToSign dataToSign)
        {
            PreviewForm form = null;
            // Асинхронная требуется ли вывод окна предварительного просмотра
            bool needShowForm = true;
            // A batch registered through AddNoPreviewBatchId suppresses the dialog; items without
            // a BatchID always pass this check.
            if (dataToSign.BatchID != null)
            {
                lock (locker)
                {
                    needShowForm = !NoPreviewBatchIDs.Contains(dataToSign.BatchID);
                }
            }

            // The config switch overrides the batch check and turns the preview off for every
            // call.
            if (Shared.GetConfigBool("disablePreviewForm", false))
                needShowForm = false;            

            // Both conditions must hold. After the dialog, ShowSignDialog is rewritten from the
            // form's checkbox, so ticking it clears the flag on this DataToSign and later calls
            // with the same object show nothing. The dialog's result itself is ignored.
            if (needShowForm && dataToSign.ShowSignDialog)
            {
                NativeMessagingHost.InvokeOnUIThread(() =>
                {
                    form = new PreviewForm(dataToSign);
                    form.ShowDialog();
                    dataToSign.ShowSignDialog = !form.NoPreviewChecked;
                });
            }
            // Null when no form was shown; otherwise the form's Error, whichever way it was
            // closed.
            return form == null ? null : form.Error;
        }

        /// <summary>
        /// Добавление id batchа в список несуществующих для подписи окон.
        /// (Такое происходит в асинхронных сценариях для однострочников)
        /// </summary>
        /// <param name="batchId"></param>
        public static void AddNoPreviewBatchId(string batchId)
        {
            // List<T>.Add keeps duplicates, so an ID registered twice needs two EndAsyncBatch
            // calls before previews return for that batch.
            lock (locker)
            {
                NoPreviewBatchIDs.Add(batchId);
            }
        }

        /// <summary>
        /// Удаление id batchа из списка несуществующих для подписи окон.
        /// (Такое происходит в асинхронных сценариях для однострочников, когда
        /// все документы уже подписаны)
        /// </summary>
        /// <param name="strBatchId"></param>
        public static void EndAsyncBatch(string strBatchId)
        {
            lock (locker)
            {
                // Remove drops only the first occurrence of the ID and does nothing if the ID is
                // absent.
                NoPreviewBatchIDs.Remove(strBatchId);
            }
        }

        /// <summary>
        /// Диалоговое окно выбора папки
        /// </summary>
        public static string BrowseForFolder(string initialDir, string strTitle = null, string strText = null)
        {
            BrowseForFolderDialog dialog = null;
            DialogResult result = DialogResult.None;

            NativeMessagingHost.InvokeOnUIThread(() =>
            {
                dialog = new BrowseForFolderDialog(initialDir, strTitle, strText);
                result = dialog.ShowDialog();
            });
            // Null for any result other than OK.
            return result == DialogResult.OK ? dialog.SelectedPath : null;
        }

        /// <summary>
        /// Показать диалоговое окно с предложением сменить пароль.
        /// Появляется при проверке пароля при использовании и при смене
        /// </summary>
        /// <param name="trivial"></param>
        /// <param name="deadline"></param>
        /// <param name="Error"></param>
        /// <param name="changing"></param>
        /// <returns></returns>
        public static bool WeakPasswordWarning(bool trivial, DateTime deadline, out string Error, bool changing = false)
        {
            WeakPasswordForm form = null;
            DialogResult result = DialogResult.None;
            bool ok = true;
            Error = null;

            // Reads the suppression deadline that WeakPasswordForm writes when the password is
            // kept with the 24-hour box ticked. The registry view is chosen by OS bitness in the
            // same way on both sides, so both address the same key, and CreateSubKey opens the key
            // or creates it.
            using (var reg = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser,
                Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32))
            {
                using (var key = reg.CreateSubKey(Shared.RegKeyPath))
                {
                    if (key != null)
                    {
                        
                        object val = key.GetValue(Shared.RegWeakPwdFormDisabledUntil);
                        if (val != null)
                        {
                            // The value is a DateTime.ToBinary of a UTC time, and Convert.ToInt64
                            // accepts it whether the registry returns a number or a string.
                            // Example: if it was written at 10:00 UTC, it holds 10:00 UTC the next
                            // day, and until then ok becomes false.
                            long longVal = Convert.ToInt64(val);
                            DateTime disabledTime = DateTime.FromBinary(longVal);
                            if (DateTime.UtcNow < disabledTime)
                                ok = false;
                        }
                    }
                }
            }

            // When suppressed, no dialog is shown and result stays None. The method then returns
            // false with Error still null, the same outcome as the user pressing Keep.
            if (ok)
            {
                NativeMessagingHost.InvokeOnUIThread(() =>
                {
                    form = new WeakPasswordForm(trivial, deadline, changing);
                    result = form.ShowDialog();
                });
                // Cancel comes from the timeout or from closing the window, and the form fills
                // Error in both cases.
                if (result == DialogResult.Cancel)
                    Error = form.Error;
            }
            // Only the Change button (DialogResult.Yes) returns true; Keep maps to No.
            return result == DialogResult.Yes;
        }

        /// <summary>
        /// Modal notice with no outcome. GetPassword calls it before returning the blocked marker.
        /// </summary>
        public static void TokenIsBlocked()
        {
            NativeMessagingHost.InvokeOnUIThread(() =>
            {
                TokenIsBlockedForm form = new TokenIsBlockedForm();
                form.ShowDialog();
            });
        }

        #region Локализация

        /// <summary>
        /// Keys of the error texts owned by UI; each key needs an entry in every language table of
        /// strings.
        /// </summary>
        enum I
        {
            ERR_INCORRECT_PARAMETER,
            ERR_UNKNOWN_CRYPTOPROVIDER,
        }
        static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
        {
            { Language.RU, new Dictionary<I, string>
                {
                    {I.ERR_INCORRECT_PARAMETER, "Неверное значение параметра"},
                    {I.ERR_UNKNOWN_CRYPTOPROVIDER, "Выбран неизвестный криптопровайдер"},
                }
            },
            { Language.EN, new Dictionary<I, string>
                {
                    {I.ERR_INCORRECT_PARAMETER, "Invalid parameter value"},
                    {I.ERR_UNKNOWN_CRYPTOPROVIDER, "Unknown crypto provider selected"},
                }
            },

        };
        /// <summary>
        /// Looks up the text for the language currently set on LocalizableForm. A language or key
        /// missing from strings throws KeyNotFoundException.
        /// </summary>
        static string LS(I id)
        {
            return strings[LocalizableForm.language][id];
        }
        #endregion

    }
}
