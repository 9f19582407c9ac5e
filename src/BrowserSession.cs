/*
 * Tracks the signing keys available to a browser session and runs the password flows that load a
 * key, change its password or create a certificate request. A static map from user id to
 * KeyInstance is shared by every session under keysLock; it is rebuilt from the crypto registry
 * and kept current by token insert and remove events. Each session has one active key and its own
 * password cache. Staged flows are keyed by PasswordContext ids kept in the static
 * passwordContexts map: a NewPasswordContext overload creates the context, an Ask method collects
 * and checks a password, and LoadKeyWithPassword, ChangePasswordFinish or CreateCSRWithPassword
 * acts on it. Weak or trivial passwords raise GARDELIXException with codes such as
 * CALL_CHANGE_PASSWORD or CALL_ASK_PASSWORD so the caller can restart a step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GARDELIX.Data;
using GARDELIX.Tokens;
using GARDELIX.Forms;
using GARDELIX.Passwords;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.UKEP;
using GARDELIX.SessionMethods;

namespace GARDELIX
{
	/// <summary>
	/// Implements ITokenEvent so that TokenInserted and TokenRemoved run for this session once the
	/// constructor registers it with the token manager.
	/// </summary>
	public class BrowserSession : ITokenEvent
	{
        /// <summary>
        /// Static, so every session sees the same user-id-to-key map. EnumerateKeys clears and
        /// refills it, TokenInserted adds to it, and DeleteKey removes from it, each while holding
        /// keysLock.
        /// </summary>
        public static Dictionary<string, KeyInstance> keys = new Dictionary<string, KeyInstance>();

        public static object keysLock = new object();

		public string id { get; private set; }

	    /// <summary>
	    /// Built by OpenSession from the configuration. It stays null until then, yet
	    /// CheckPasswordPolicy dereferences it and the new-password prompts pass it to
	    /// UI.GetPassword.
	    /// </summary>
	    internal PasswordPolicy passwordPolicy;

	    public string hostUri { get; set; }

		/// <summary>
		/// Set by LoadKey and LoadKeyWithPassword and cleared by UnloadKey. CheckActiveKey throws
		/// while it is null.
		/// </summary>
		public KeyInstance activeKey { get; private set; }

		/// <summary>
		/// Per-session cache of passwords keyed by user id. Entries are evicted after a wrong
		/// password, on unload and on token removal, which forces the next GetPassword call to
		/// prompt.
		/// </summary>
		public PasswordCache cache { get; private set; }

		public string sessionToken { get; private set; }

		public bool isOpen { get; private set; }

        /// <summary>
        /// Created and started in the constructor and stopped by the finalizer.
        /// </summary>
        public AsyncSignJob asyncSignJob { get; private set; }

        MethodProcessor processor;

        /// <summary>
        /// The order matters: the cache exists before EnumerateKeys rebuilds the shared map. The
        /// session is registered as a token listener only after that rebuild, so token events act
        /// on the fresh map. The async sign job starts last.
        /// </summary>
        public BrowserSession(string id)
		{
			this.id = id;
			Shared.Log (id, "started");

            cache = new PasswordCache ();
            processor = new MethodProcessor ();

			// сессия создается однократно каждый раз при входе пользователей.
			// если с прошлой сессией был загружен ключ (активный), а с новой сессией он остается активным, то
			// в активном ключе будет старый PasswordCache. В этом кеше могут лежать пароли дургих пользователей!
			EnumerateKeys();
			NativeMessagingHost.getTokenManager().AddTokenEventListener(this);
			asyncSignJob = new AsyncSignJob();
			asyncSignJob.Start();
		}

		/// <summary>
		/// Runs when the garbage collector finalizes the session. It unregisters the token
		/// listener, and the null-conditional call stops the sign job only if one was created.
		/// </summary>
		~BrowserSession()
		{
			Shared.Log (id, "disposed");
			NativeMessagingHost.getTokenManager().RemoveTokenEventListener(this);
		    asyncSignJob?.Stop();
		}

        /// <summary>
        /// Shared by all sessions and keyed by context id. nokeyContext holds the context for a new
        /// key whose password the user agreed to change during CreateCSRAskPassword.
        /// ChangePasswordInit picks it up when the user has no key, and ChangePasswordFinish
        /// disposes and clears it.
        /// </summary>
        internal static Dictionary<string, PasswordContext> passwordContexts = new Dictionary<string, PasswordContext>();
        internal static PasswordContext nokeyContext = null;

        /// <summary>
        /// All message dispatch goes through the MethodProcessor, which receives this session so it
        /// can call the methods below.
        /// </summary>
        public JObject processMessage (JObject message)
        {
            return processor.processMessage(this, message);
        }

        /// <summary>
        /// Returns the cached password when one exists and otherwise prompts through the UI. The
        /// prompt receives the key's context when the user id is known and null when it is not. A
        /// non-null error string from the UI becomes an exception. The result is never written to
        /// the cache here; callers store it only after CheckPassword succeeds. Callers compare the
        /// result by reference with Shared.mbTokenIsBlocked.
        /// </summary>
        public MaskedBuffer GetPassword (string UserId, bool hardware, DateTime Deadline, bool ChangePasswordInit = false)
        {
            MaskedBuffer pass = cache.GetPassword(UserId);
            if (pass == null)
            {
                KeyInstance keyInstance;
                lock (keysLock) keys.TryGetValue(UserId, out keyInstance);

                MaskedBuffer password;
                string err = UI.GetPassword(BrowserSession_loc.LS(BrowserSession_loc.I.STR_LOAD_KEY), BrowserSession_loc.LS(BrowserSession_loc.I.STR_ENTER_PASSWORD), Deadline, out password, false, hardware, null, ChangePasswordInit, keyInstance?.Context);
                if (err != null)
                    throw new GARDELIXException(err);
                pass = password;
            };
            return pass;
        }

        /// <summary>
        /// Loads a key synchronously. A UKEP key only becomes the active certificate, with no
        /// password. Any other key needs its media present and then loops until CheckPassword
        /// succeeds. The loop ends only through success or an exception, including a UI error or
        /// timeout. With newKey true the certificate check at the end is skipped, which FinalizeKey
        /// relies on.
        /// </summary>
        public void LoadKey(string UserId, DateTime Deadline, bool newKey = false)
		{
		    KeyInstance keyInstance;
			lock (keysLock) keys.TryGetValue(UserId, out keyInstance);
			if (keyInstance == null)
				throw new GARDELIXException(string.Format(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_KEY_NOT_FOUND), UserId));
			if (keyInstance.IsUKEP)
			{
			    UKEP.ActiveCert = keyInstance.Certificate;
				activeKey = keyInstance;
			}
			else if (UI.MediaPresent(keyInstance, Deadline))
			{
				for (;;) 
				{
					try
					{
					    MaskedBuffer password = GetPassword(UserId, keyInstance.IsHardware, Deadline);
					    // Comparison by reference against the shared sentinel buffer, so only that
					    // exact instance counts as a blocked token.
					    if (password == Shared.mbTokenIsBlocked)
					        throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_TOKEN_IS_BLOCKED), "TOKEN_IS_BLOCKED");

					    if (keyInstance.CheckPassword(password, newKey))
					    {
					        // The cache receives the password held by the key context after a
					        // successful check, not the buffer returned by the prompt.
					        cache.StorePassword(UserId, keyInstance.Context.Password);
					        break;
					    }
					    else
					    {
					        // Without this eviction the next GetPassword would return the same
					        // wrong cached password and the loop would never prompt again.
					        cache.Evict(UserId);
					    }
					}
					catch(GARDELIXException ex)
					{
						// A failed load leaves no active key, even if a different key was active
						// before this call.
						activeKey = null;
						throw;
					}
				}
				
				activeKey = keyInstance;

				Shared.Log (string.Format ("загружен ключ userId {0} serial {1} slot {2}", 
	        		activeKey.Container.UserId, activeKey.Container.Serial, activeKey.Container.Slot));
			}
			else
				throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_KEY_IS_NOT_ATTACHED));

			// This check also applies to UKEP keys. UnloadKey evicts the password and destroys the
			// context before the exception is thrown.
			if (!newKey && activeKey.Certificate == null) // после создания нового ключа у этого ключа сертификата нет
			{
				UnloadKey();
				throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_NO_CERTIFICATE));
			}
		}

		/// <summary>
		/// Reloads the active key when its password is no longer cached or its media is gone.
		/// LoadKey may then prompt again. If TokenRemoved already unloaded the key, activeKey is
		/// null and this throws instead.
		/// </summary>
		public void CheckActiveKey(DateTime Deadline)
		{
			if (activeKey == null)
				throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_KEY_IS_NOT_LOADED));
			
			string userid = activeKey.Container.UserId;
			MaskedBuffer pass = cache.GetPassword(userid);
			if (pass == null || !UI.MediaPresent(activeKey, Deadline))
			{
				UnloadKey();
				LoadKey(userid, Deadline);
			}
		}

        /// <summary>
        /// Rebuilds the shared map from the registry. Containers with a null UserId are skipped.
        /// For duplicates the first container wins: with containers A then B both for user "u1",
        /// keys["u1"] wraps A and B is only logged.
        /// </summary>
        public void EnumerateKeys()
	    {
	        lock (keysLock)
	        {
	            keys.Clear();
	            foreach (CryptoContainer container in CryptoRegistry.CryptoContainers)
	            {
	                if (container.UserId != null && keys.ContainsKey(container.UserId))
	                {
	                    KeyInstance existingKey = keys[container.UserId];
	                    Shared.Log("В контейнере " + container.Id + " есть ключ пользователя " + container.UserId +
	                               ", он уже есть в списке ключей в контейнере " + existingKey.Container.Id);
	                }
	                if (container.UserId != null && !keys.ContainsKey(container.UserId))
	                    keys.Add(container.UserId, new KeyInstance(container));
	            }
	        }
	    }

	    /// <summary>
	    /// Throws when nothing is loaded. Otherwise it evicts the cached password, destroys the key
	    /// context and clears activeKey, in that order.
	    /// </summary>
	    public void UnloadKey()
		{
			if (activeKey == null)
				throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_KEY_IS_NOT_LOADED));

			cache.Evict(activeKey.Container.UserId);
			activeKey.Context.Destroy();

			activeKey = null;
		}

		/// <summary>
		/// Loads with newKey true so a key that has no certificate yet is accepted. The deadline is
		/// ten days from now. The certificate is then stored on the now-active key.
		/// </summary>
		public void FinalizeKey(string UserId, byte[] certificate)
		{
		    LoadKey(UserId, DateTime.Now.AddDays(10), true);
			activeKey.StoreCertificate(certificate);
		}

		/// <summary>
		/// A user who already has a key keeps that container's provider type. A user with no key
		/// chooses through the UI from the server's allowed list, with a 30-minute deadline.
		/// </summary>
		public CryptoProviderType SelectCryptoProvider(string UserId, List<string> lstAllowedCryptoProviderNames)
		{
		    KeyInstance key;
			keys.TryGetValue(UserId, out key);

			DateTime start = DateTime.Now;
			DateTime deadline = start.AddMinutes(30);

			CryptoProviderType selectedCryptoProvider;

			if (key == null) // новый сертификат
			{
				Shared.Log("Криптопровайдеры, разрешенные сервером: " + string.Join(",", lstAllowedCryptoProviderNames.ToArray()));
				string err = UI.SelectCryptoProvider(lstAllowedCryptoProviderNames, deadline, out selectedCryptoProvider);
				if (err != null)
					throw new GARDELIXException(err);
			}
			else
			{
				selectedCryptoProvider = key.Container.Type;
			}
			
			return selectedCryptoProvider;
		}

		/// <summary>
		/// The configuration goes to Shared before anything else. An update download starts only
		/// when update_to, url and hash are all present and non-null, and update_to also yields a
		/// non-null string.
		/// </summary>
		public void OpenSession (JObject config)
		{
			Shared.SetConfiguration(config);
			isOpen = true;

			JToken updateToken, downloadUrlToken, hashToken;
			config.TryGetValue("update_to", out updateToken);
			config.TryGetValue("url", out downloadUrlToken);
			config.TryGetValue("hash", out hashToken);

			if (updateToken != null && downloadUrlToken != null && hashToken != null &&
				updateToken.Type != JTokenType.Null && downloadUrlToken.Type != JTokenType.Null && hashToken.Type != JTokenType.Null &&
				updateToken.Value<string>() != null)
			{
				new UpdateManager (updateToken.Value<string>(), downloadUrlToken.Value<string>(), hashToken.Value<string>()).DownloadUpdate ();
			}

		    // When the configuration has no passwordPolicy entry, the policy is constructed from
		    // null.
		    passwordPolicy = new PasswordPolicy(config.ContainsKey("passwordPolicy") ? config["passwordPolicy"].Value<JObject>() : null);
		    Shared.Log(string.Format("Получена парольная политика:\n{0}", passwordPolicy));
		}

		public void CloseSession ()
		{
			this.isOpen = false;
		}

		/// <summary>
		/// Each call replaces the previous token with a new random GUID string.
		/// </summary>
		public void GenerateNewSessionToken ()
		{
			this.sessionToken = Guid.NewGuid().ToString();
		}

		/// <summary>
		/// For each user id on the inserted token, a key already in the map has its provider
		/// notified of the token. An unknown user id gets a new KeyInstance from the token. All of
		/// this happens under keysLock.
		/// </summary>
		public void TokenInserted(PhysicalToken token)
		{
			Shared.Log ("Токен подключен, serial: " + token.Serial);

	        lock (keysLock)
	        {
	            foreach (string userId in token.Keys)
	            {
	                KeyInstance ki;
	                if (keys.TryGetValue(userId, out ki))
	                {
	                    ki.CryptoProvider.TokenPluggedIn(token);
	                }
	                else
	                {
	                    keys.Add(userId, token.GetKeyInstance(userId));
	                }
	            }
	        }
		}

	    /// <summary>
	    /// For each user id on the token that is in the map, the key is unloaded if it is active
	    /// and its cached password is evicted. The map entries themselves stay. The token's
	    /// provider is then told of the removal. Any exception is logged and not rethrown, so the
	    /// caller sees none.
	    /// </summary>
	    public void TokenRemoved(PhysicalToken token)
	    {
			Shared.Log ("Токен отключен от порта, серийник: " + token.Serial);

			try
			{
		        lock (keysLock)
		        {
                    foreach (string userId in token.Keys)
		            {
                        if(keys.ContainsKey(userId))
		                {
		                    if(activeKey?.Container?.UserId == userId)
		                    {
		                        Shared.Log("выгружаю ключ " + userId + " так как токен " + token.Serial + " отключен от порта");
		                        UnloadKey ();
		                    }
		                    cache.Evict(userId);
		                }
		            }
		        }

		        token.CryptoProvider.TokenRemoved(token);
			}
			catch (Exception ex)
			{
				Shared.Log("Исключение в сессии " + id);
				Shared.Log(ex);
			}
		}

		/// <summary>
		/// With containerOnly true, only the registry container and the map entry are removed;
		/// CreateCSRWithPassword uses this during reissue. Otherwise the password is confirmed
		/// first. Evicting at the top of every pass makes GetPassword prompt each time.
		/// CheckPassword's second argument is true for a key without a certificate. The provider
		/// then deletes the key.
		/// </summary>
		public void DeleteKey (string userId, bool containerOnly)
		{
		    KeyInstance key;
			keys.TryGetValue(userId, out key);
			if (key == null)
				throw new GARDELIXException(string.Format(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_KEY_NOT_FOUND), userId));

			if (!containerOnly)
			{
				MaskedBuffer password;
				do
				{
					cache.Evict(userId);
					password = GetPassword(userId, key.IsHardware, DateTime.Now.AddMinutes(30));
					if (password == Shared.mbTokenIsBlocked)
						throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_TOKEN_IS_BLOCKED), "TOKEN_IS_BLOCKED");
				}
				while (!key.CheckPassword (password, key.Certificate == null));

				key.CryptoProvider.DeleteKey(key.Context);
			}

			CryptoRegistry.RemoveCryptoContainer(key.Container);
	        lock (keysLock)
	        {
	            keys.Remove(userId);
	        }
	    }

        // методы, вызываемые из асинхронных процедур. Пароли расшифрованы.
        //-----------------------------------------------------------------

        internal string NewPasswordContext (string UserId, bool twoPasswords = false, bool changePassword = false)
        {
            // Creates a context under a fresh GUID with an empty masked password and registers it
            // in the shared map. twoPasswords sets NewPassword, which PreLoadKeyAskPassword later
            // passes to CheckPassword.
            string id = Guid.NewGuid().ToString();
            if (passwordContexts.ContainsKey(id))
            {
                PasswordContext existingContext = passwordContexts[id];
                if (existingContext.Password != null)
                {
                    existingContext.Password.Dispose();
                    existingContext.Password = null;
                }
                passwordContexts.Remove(id);
            }
            PasswordContext newContext = new PasswordContext
            {
                Id = id,
                UserId = UserId,
                NewPassword = twoPasswords,
                ChangePassword = changePassword,
                Password = new MaskedBuffer()
            };
            passwordContexts.Add(id, newContext);
            return id;
        }

        /// <summary>
        /// Returns null for an unknown id, so callers must check the result.
        /// </summary>
        internal PasswordContext GetPasswordContext (string contextId)
        {
            PasswordContext context;

            if (passwordContexts.TryGetValue(contextId, out context))
                return context;

            return null;
        }

        /// <summary>
        /// A null context is ignored. Otherwise the context is removed from the shared map by id
        /// and then disposed.
        /// </summary>
        internal void RemovePasswordContext (PasswordContext context)
        {
            if (context != null)
            {
                Shared.Log("Удален контекст " + context.Id);
                passwordContexts.Remove(context.Id);
                context.Dispose();
            }
        }

        /// <summary>
        /// Starts a password change and returns the context id. Any active key is unloaded first. A
        /// user with no key can only continue through nokeyContext, which is registered under its
        /// own id. UKEP keys are refused. For a normal change, the old password is verified and
        /// kept as OldPassword.
        /// </summary>
        internal string ChangePasswordInit (string UserId)
        {
            if (activeKey != null)
                UnloadKey();

            PasswordContext newContext = null;

            KeyInstance keyInstance;
            keys.TryGetValue(UserId, out keyInstance);
            if (keyInstance == null)
            {
                if (nokeyContext != null)
                {
                    newContext = nokeyContext;
                    passwordContexts.Add(newContext.Id, newContext);
                }
                else
                    throw new GARDELIXException(string.Format(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_KEY_NOT_FOUND), UserId));
            }
            else if (keyInstance.IsUKEP)
                throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_NO_CHANGE_UKEP));

            if (newContext == null)
            {
                string id = NewPasswordContext(UserId, false, true);
                newContext = GetPasswordContext(id);
            }

            // Runs on both paths. On the normal path, the cache is empty from here on and
            // GetPassword never fills it, so every loop pass below prompts again.
            cache.Evict(UserId);

            if (keyInstance != null) // идет штатная смена пароля
            {
                // Both the media check and each prompt get a deadline 50 seconds from the moment
                // of the call.
                if (UI.MediaPresent(keyInstance, DateTime.Now.AddSeconds(50)))
                {
                    for (;;)
                    {
                        MaskedBuffer password = GetPassword(UserId, keyInstance.IsHardware, DateTime.Now.AddSeconds(50), true);
                        if (password == Shared.mbTokenIsBlocked)
                            throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_TOKEN_IS_BLOCKED), "TOKEN_IS_BLOCKED");
                        if (keyInstance.CheckPassword(password))
                        {
                            // A copy is kept so that ChangePasswordFinish can give it to the key
                            // context as the current password.
                            newContext.OldPassword = password.Copy();
                            break;
                        }
                    }
                }
                else
                    throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_KEY_IS_NOT_ATTACHED));
            }

            return newContext.Id;
        }

        /// <summary>
        /// Collects the new password. An existing key must have its media present. The hardware
        /// flag comes from the key, or, on the no-key path, from the provider of the context's
        /// type. The prompt applies passwordPolicy and has a 10-minute deadline. A trivial password
        /// may raise CALL_CHANGE_PASSWORD before anything is stored.
        /// </summary>
        internal void ChangePasswordAsk (PasswordContext context, DateTime Deadline)
        {
            KeyInstance keyInstance;
            keys.TryGetValue(context.UserId, out keyInstance);
            if (keyInstance != null)
                if (! UI.MediaPresent(keyInstance, Deadline))
                    throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_KEY_IS_NOT_ATTACHED));

            // Any earlier new password is disposed first, so a repeated Ask leaves no stale
            // buffer.
            if (context.Password != null)
            {
                context.Password.Dispose();
                context.Password = null;
            }
            
            bool hardware = false;
            if (keyInstance != null)
                hardware = keyInstance.IsHardware;
            else
            {
                ICryptoProvider provider = CryptoRegistry.GetInstance(context.cryptoProviderType);
                hardware = provider.Info.Hardware;
            }

            Shared.Log("Запрашивается новый пароль с учетом парольной политики");

            MaskedBuffer password;
            string err = UI.GetPassword(BrowserSession_loc.LS(BrowserSession_loc.I.STR_CHANGE_PASS), BrowserSession_loc.LS(BrowserSession_loc.I.STR_CHANGE_PASS_NEW_PASS), DateTime.Now.AddMinutes(10), out password, true, hardware, passwordPolicy, false, keyInstance?.Context);
            if (err != null)
                throw new GARDELIXException(err);

            CheckPasswordTriviality(password);

            context.Password = password.Copy();
        }

        /// <summary>
        /// Applies the change. A weak password lets the user ask for another; that answer raises
        /// CALL_ASK_PASSWORD so ChangePasswordAsk can be repeated.
        /// </summary>
        internal void ChangePasswordFinish (PasswordContext context, bool passwordIsWeak)
        {
            KeyInstance keyInstance;
            keys.TryGetValue(context.UserId, out keyInstance);

            if (passwordIsWeak)
            {
                string err;
                bool wantAnother = UI.WeakPasswordWarning(false, DateTime.Now.AddSeconds(30), out err, true);
                if (err != null)
                    throw new GARDELIXException(err);
                if (wantAnother)
                    throw new GARDELIXException("", "CALL_ASK_PASSWORD");
            }

            // The key context receives the old password as Password and the new one as NewPassword
            // before the provider performs the change.
            if (keyInstance != null)
            {
                keyInstance.Context.Password = context.OldPassword.Copy();
                keyInstance.Context.NewPassword = context.Password.Copy();
                keyInstance.CryptoProvider.ChangePrivateKeyPassword(keyInstance.Context);
                Shared.Log("пароль изменен");
            }
            else
            {
                // This path uses context.newKeyContext, which CreateCSRAskPassword sets on
                // nokeyContext. After the change, nokeyContext is disposed and cleared, so a later
                // no-key ChangePasswordInit throws key-not-found.
                ICryptoProvider provider = CryptoRegistry.GetInstance(context.cryptoProviderType);
                context.newKeyContext.Password = context.OldPassword.Copy();
                context.newKeyContext.NewPassword = context.Password.Copy();
                provider.ChangePrivateKeyPassword(context.newKeyContext);
                nokeyContext.Dispose();
                nokeyContext = null;
            }
        }

        /// <summary>
        /// Acts only on trivial passwords. If the user agrees to change it, the method throws
        /// CALL_CHANGE_PASSWORD. If the user postpones, it only logs and returns normally, so the
        /// caller goes on with the trivial password.
        /// </summary>
        void CheckPasswordTriviality(MaskedBuffer password)
        {
            Shared.Log("проверка пароля");
            if (password.IsTrivial())
            {
                string err;
                bool wantChange = UI.WeakPasswordWarning(true, DateTime.Now.AddSeconds(30), out err, false);
                if (err != null)
                    throw new GARDELIXException(err);
                if(wantChange)
                {
                    Shared.Log("на токене заводской пароль - пользователь согласился поменять пароль");
                    throw new GARDELIXException("", "CALL_CHANGE_PASSWORD");
                }
                else
                    Shared.Log("на токене заводской пароль - пользователь отложил смену пароля");
            }
        }

        /// <summary>
        /// Requires OpenSession to have set passwordPolicy. A failed check shows a warning, and
        /// CALL_CHANGE_PASSWORD is thrown only if the user chooses to change the password.
        /// </summary>
        void CheckPasswordPolicy(MaskedBuffer password)
        {
            PolicyCheckResult policyResult = passwordPolicy.CheckPassword(password);
            if (!policyResult.OK)
            {
                Shared.Log("Пароль не прошел проверку на парольную политику");
                string err;
                bool wantChange = UI.WeakPasswordWarning(false, DateTime.Now.AddSeconds(30), out err, false);
                if (err != null)
                    throw new GARDELIXException(err);
                if (wantChange)
                    throw new GARDELIXException("", "CALL_CHANGE_PASSWORD");
            }
        }

        /// <summary>
        /// First step of a staged load. UKEP keys return at once with no password. Other keys need
        /// their media present, and the loop runs until CheckPassword succeeds, with
        /// context.NewPassword as its second argument. The verified password goes only into the
        /// context here; LoadKeyWithPassword puts it in the cache.
        /// </summary>
        internal void PreLoadKeyAskPassword (PasswordContext context, DateTime Deadline)
        {
            KeyInstance keyInstance;
            keys.TryGetValue(context.UserId, out keyInstance);

            if (keyInstance == null)
                throw new GARDELIXException(string.Format(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_KEY_NOT_FOUND), context.UserId));

            if (keyInstance.IsUKEP)
            {
                // Если загружается УКЭП, то пароль запрашивать нужно во время операции, а не сейчас
                return;
            }

            if (UI.MediaPresent(keyInstance, Deadline))
            {
                if (context.Password != null)
                {
                    context.Password.Dispose();
                    context.Password = null;
                }

                for(;;)
                {
                    MaskedBuffer password = GetPassword(context.UserId, keyInstance.IsHardware, Deadline);
                    if (password == Shared.mbTokenIsBlocked)
                        throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_TOKEN_IS_BLOCKED), "TOKEN_IS_BLOCKED");

					if (keyInstance.CheckPassword(password, context.NewPassword))
                    {
                        // The triviality check comes before storing, so an agreed change throws
                        // while context.Password is still null.
                        CheckPasswordTriviality(password);
                        context.Password = password.Copy();
                        break;
                    }
                    else
                    {
                        // Eviction makes the next GetPassword prompt instead of returning the
                        // rejected cached value.
                        cache.Evict(context.UserId);
                    }
				}
            }
            else
                throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_KEY_IS_NOT_ATTACHED));
        }

        /// <summary>
        /// Second step of a staged load, which uses the password collected by
        /// PreLoadKeyAskPassword. It returns at once if this key is already active. A weak-password
        /// warning may raise CALL_CHANGE_PASSWORD before any state changes.
        /// </summary>
        internal void LoadKeyWithPassword (PasswordContext context, bool PasswordIsWeak = false)
        {
            KeyInstance keyInstance;
            keys.TryGetValue(context.UserId, out keyInstance);

            if (keyInstance == null)
                throw new GARDELIXException(string.Format(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_KEY_NOT_FOUND), context.UserId));

            if (activeKey == keyInstance)
                return; // запрошена загрузка ключа, ключ загружен. Что делать не понятно. 
            // Выгружать было бы неправильно, но это изменит смысл схемы вызова методов.

            if (PasswordIsWeak)
            {
                string err;
                bool wantChange = UI.WeakPasswordWarning(false, DateTime.Now.AddSeconds(30), out err, false);
                if (err != null)
                    throw new GARDELIXException(err);
                if (wantChange)
                    throw new GARDELIXException("", "CALL_CHANGE_PASSWORD");
            }

            if(keyInstance.IsUKEP)
            {
                UKEP.ActiveCert = keyInstance.Certificate;
                activeKey = keyInstance;
            }
            else
            {
                // A hardware key that is still active gets ChangeSlot on its own context before
                // activeKey is replaced.
                if (activeKey != null && activeKey.IsHardware)
                {
					activeKey.CryptoProvider.ChangeSlot(activeKey.Context);
				}

				// The key context gets a copy of the password, while the cache receives the
				// context's buffer.
				keyInstance.Context.Password = context.Password.Copy();
				cache.StorePassword(context.UserId, context.Password);

				activeKey = keyInstance;

				Shared.Log (string.Format ("загружен ключ userId {0} serial {1} slot {2}", 
					activeKey.Container.Id, activeKey.Container.Serial, activeKey.Container.Slot));
            }

            // As in LoadKey, a key without a certificate is unloaded, including its cached
            // password, before the exception is thrown.
            if (activeKey.Certificate == null) // после создания нового ключа у этого ключа сертификата нет
            {
                UnloadKey();
                throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_NO_CERTIFICATE));
            }
        }

        /// <summary>
        /// Chooses where the new key will live, without generating anything. A reissue is a user
        /// whose existing container has a KeyId. The token is picked automatically only when
        /// exactly one is plugged in, and the denyRTECP2 setting clears that choice. A hardware
        /// provider with such a token skips UI.SelectDevice; otherwise the UI supplies the path or
        /// token.
        /// </summary>
        internal void PrepareCSRCreation (PasswordContext context)
        {
            if (activeKey != null) UnloadKey();

            KeyInstance signKeyInstance;
            keys.TryGetValue(context.UserId, out signKeyInstance); // проверку не делал, потому что сервер уже проверил сертификат на отзыв

           // Only a reissue reuses the old container and builds a signing context, which is used
           // to sign the new request.
           bool reissue = signKeyInstance != null && signKeyInstance.Container.KeyId != null;

			DateTime start = DateTime.Now;
			DateTime deadline = start.AddMinutes(30);

            ICryptoProvider newKeyContextProvider = CryptoRegistry.GetInstance(context.cryptoProviderType);
            bool hardware = newKeyContextProvider.Info.Hardware;

			PhysicalToken token = NativeMessagingHost.getTokenManager().PluggedTokens.Count == 1 ? 
				NativeMessagingHost.getTokenManager().PluggedTokens[0] : null;

			if (Shared.GetConfigBool ("denyRTECP2", false)) 
			{
				token = null;
			}

            CryptoContext signCtx = null;
            string selPath;
            string err;
            CryptoContainer container;

            if (!reissue)
            {
                selPath = null;
                if (!hardware || token == null)
                {
                    err = UI.SelectDevice (newKeyContextProvider.Info.Type, deadline, out selPath, out token);
                    if (err != null)
                        throw new GARDELIXException (err);
                }

                int newSlot;
                if (hardware)
                {
                    if (token == null)
                        throw new GARDELIXException (BrowserSession_loc.LS (BrowserSession_loc.I.ERR_NO_TOKEN_SELECTED));
                    // A return of -1 means the token has no free slot for this user, reported with
                    // code SLOT_NOT_FOUND.
                    newSlot = token.GetFreeSlot (context.UserId);
                    if (newSlot == -1)
                        throw new GARDELIXException (BrowserSession_loc.LS (BrowserSession_loc.I.ERR_NO_EMPTY_SLOTS),
                            "SLOT_NOT_FOUND");
                    Shared.Log(string.Format("Свободный слот {0}", newSlot));
                    newKeyContextProvider.TokenPluggedIn (token);

                    // A registry container already at this type, serial and slot is reused, and a
                    // new one is made only if none exists.
                    container = CryptoRegistry.Existing (newKeyContextProvider.Info.Type, token.Serial, newSlot);
                    if (container == null)
                    {
						container = new CryptoContainer (newKeyContextProvider.Info.Type, token.Serial, newSlot);
                    }
                }
                else
                {
                    if (selPath == null)
                        throw new GARDELIXException (BrowserSession_loc.LS (BrowserSession_loc.I.ERR_NO_DISK_SELECTED));

                    // A software key gets a generated container id and slot 0.
                    container = new CryptoContainer (newKeyContextProvider.Info.Type, Utils.GenerateContainerId (), 0);
                    if (!Shared.GetAppPath ().StartsWith (selPath)) // это значит, что путь выбора не является обычным путем к контейнерам сертификатов, 
                    // т.е. выбран ключевой носитель
                    {
                        // For example, a selected path of "E:\cont1" gives the location "E:".
                        container.Location = selPath.Substring (0, 2); // так как Combobox выдает путь с ;\ или даже ;\contname
                    }
                }

                container.UserId = context.UserId;
                container.UserName = context.UserName;
                container.Organization = context.csrData.Organization;
            }
            else
            {
                // In a reissue the new key context and the signing context both wrap this same
                // container object.
                container = signKeyInstance.Container;
                signCtx = new CryptoContext (container);
            }

            CryptoContext newCtx = new CryptoContext (container);

            context.signingContext = signCtx;
            context.newKeyContext = newCtx;
            context.token = token;
        }

        /// <summary>
        /// Generates the key pair and request after the Ask step. In a reissue the request is
        /// signed with the old key, whose password must be in the cache; if it is missing,
        /// INTERNAL_ERROR is thrown. The old container is then removed before the new one is
        /// persisted and registered. The result holds the PEM request and, when signed, keyId and
        /// requestSignature.
        /// </summary>
        internal JObject CreateCSRWithPassword (PasswordContext context, bool PasswordIsWeak)
        {
            if (PasswordIsWeak)
            {
                string err;
                bool wantAnother = UI.WeakPasswordWarning(false, DateTime.Now.AddSeconds(30), out err, false);
                if (err != null)
                    throw new GARDELIXException(err);
                if (wantAnother)
                    throw new GARDELIXException("", "CALL_ASK_PASSWORD");
            }

            KeyInstance signKeyInstance;
            keys.TryGetValue(context.UserId, out signKeyInstance);

            if (signKeyInstance != null && signKeyInstance.Container.KeyId != null && context.signingContext != null)
            {
                // переиздание. нужно проверить пароль, подтверждающий запрос. если неправильный, то надо вытащить правильный из кэша

                MaskedBuffer mbRequestPass = cache.GetPassword(context.UserId);
                if (mbRequestPass == null)
                {
                    Shared.Log("В кэше нет пароля для " + context.UserId);
                    throw new GARDELIXException("", "INTERNAL_ERROR");
                }

                context.signingContext.Password = mbRequestPass.Copy();
            }

            // The non-shared-hardware Ask path already set this password. The shared-hardware path
            // sets only context.Password, so the password is copied from there.
            if (context.newKeyContext.Password == null)
            {
                context.newKeyContext.Password = context.Password.Copy();
            }

            ICryptoProvider provider = CryptoRegistry.GetInstance(context.cryptoProviderType);
            byte[] request;

            //Генерим ключи, формируем запрос
            try
            {
                context.newKeyContext.CertificateRequestData = context.csrData;

                provider.GenerateKeyPair(context.newKeyContext);
                request = provider.MakeCertificateRequest(context.newKeyContext);
            }
            catch (Exception ex)
            {
                Shared.Log(ex);
                throw new GARDELIXException(BrowserSession_loc.LS(BrowserSession_loc.I.ERR_CREATE_CSR), "CREATE_CSR_FAILED");
            }

            //Формируем хит результат
            JObject outRequest = new JObject();

            if (context.signingContext != null)
            {
                byte[] signature = provider.SignData(context.signingContext, request);

                outRequest.Add("keyId", context.signingContext.Container.KeyId);
                outRequest.Add("requestSignature", Convert.ToBase64String(signature));
            }

            // This removal happens before AddCryptoContainer below. In a reissue that shares the
            // old container object, the container is taken out of the registry and the map and
            // then added back carrying the new request.
            if (signKeyInstance != null)
            {
                // переиздание, удалить стары

                DeleteKey(context.UserId, true);
            }

            context.newKeyContext.Container.Request = request;

            Shared.Log("Буду сохранять метаданные нового ключа на токене." + " Токен: " + (context.token == null ? "(null)" : context.token.Serial));

            // Token metadata is written only when PrepareCSRCreation selected a token; software
            // keys have none.
            context.token?.NewKey(context.newKeyContext.Container, request);

            context.newKeyContext.Container.Persist();
            CryptoRegistry.AddCryptoContainer(context.newKeyContext.Container);

            outRequest.Add("requestPem", Utils.der2pem(request, "CERTIFICATE REQUEST", 64));

            return outRequest;
        }

        internal string NewPasswordContext (string UserId, string UserName, CsrData csrData, CryptoProviderType cryptoProviderType)
        {
            // Variant for certificate requests. NewPassword is true, and the user name, CSR data
            // and provider type are stored on the context. PrepareCSRCreation runs immediately, so
            // device selection and slot lookup happen while the context is created, and their
            // exceptions reach this caller.
            string id = Guid.NewGuid().ToString();
            if (passwordContexts.ContainsKey(id))
            {
                PasswordContext existingContext = passwordContexts[id];
                if (existingContext.Password != null)
                {
                    existingContext.Password.Dispose();
                    existingContext.Password = null;
                }
                passwordContexts.Remove(id);
            }
            PasswordContext newContext = new PasswordContext
            {
                Id = id,
                UserId = UserId,
                NewPassword = true,
                UserName = UserName,
                csrData = csrData,
                cryptoProviderType = cryptoProviderType,
                Password = new MaskedBuffer()
            };
            passwordContexts.Add(id, newContext);
            PrepareCSRCreation(newContext);
            return id;
        }

        /// <summary>
        /// True only in a reissue where both providers are hardware and both containers have the
        /// same serial. For example, an old key in slot 1 and a new key in slot 2 of the same token
        /// give true, and a software new key gives false.
        /// </summary>
        bool ContextsAreTheSameHardware(PasswordContext context)
        {
            if (context.signingContext == null)
                return false;

            ICryptoProvider signKeyInstanceProvider = CryptoRegistry.GetInstance(context.signingContext.Container.Type);
            ICryptoProvider newKeyContextProvider = CryptoRegistry.GetInstance(context.newKeyContext.Container.Type);
            bool oldHardware = signKeyInstanceProvider.Info.Hardware;
            bool newHardware = newKeyContextProvider.Info.Hardware;
            if (oldHardware && newHardware)
            {
                return context.signingContext.Container.Serial == context.newKeyContext.Container.Serial;
            }
            return false;
        }

	    /// <summary>
	    /// Collects passwords for the request. On a shared token, one token password serves both
	    /// keys; it is checked with the signing provider, and the policy check runs only when the
	    /// password is not trivial. Otherwise the old key's password is verified and cached for
	    /// CreateCSRWithPassword, and then the new key's password is asked for separately.
	    /// </summary>
	    internal void CreateCSRAskPassword(PasswordContext context, DateTime Deadline)
	    {
            ICryptoProvider signKeyInstanceProvider = context.signingContext == null ? null : 
                CryptoRegistry.GetInstance(context.signingContext.Container.Type);
            ICryptoProvider newKeyContextProvider = CryptoRegistry.GetInstance(context.newKeyContext.Container.Type);

            if (ContextsAreTheSameHardware(context))
			{
				for(;;)
				{
				    MaskedBuffer buffer;
                    string err = UI.GetPassword(BrowserSession_loc.LS(BrowserSession_loc.I.STR_NEW_KEY_CREATION), BrowserSession_loc.LS(BrowserSession_loc.I.STR_TOKEN_PASSWORD),
						DateTime.Now.AddMinutes(10), out buffer, false, true, null, false, context.signingContext);
				    if (err != null)
				        throw new GARDELIXException(err);

                    context.signingContext.Password = buffer.Copy();

				    if (signKeyInstanceProvider.CheckPassword(context.signingContext))
					{
						CheckPasswordTriviality(buffer);
					    if (!buffer.IsTrivial()) CheckPasswordPolicy(buffer);

                        context.Password = buffer.Copy();
                        // The cached password is the one CreateCSRWithPassword later reads back
                        // for the signing context.
                        cache.StorePassword(context.UserId, buffer);
						break;
					}
				}
			}
			else
			{
				if (context.signingContext != null)
				{
					for(;;)
					{
					    MaskedBuffer buffer;
					    string err = UI.GetPassword(BrowserSession_loc.LS(BrowserSession_loc.I.STR_NEW_KEY_CREATION), BrowserSession_loc.LS(BrowserSession_loc.I.STR_OLD_KEY_PASSWORD), 
							DateTime.Now.AddMinutes(10), out buffer, false, signKeyInstanceProvider.Info.Hardware, null, false, context.signingContext);
						if (err != null)
							throw new GARDELIXException(err);

						context.signingContext.Password = buffer.Copy();
						if (signKeyInstanceProvider.CheckPassword(context.signingContext))
						{
							cache.StorePassword(context.UserId, buffer);
							break;
						}
					}
				}
					
				// The fifth argument to UI.GetPassword is true only for software keys, the same
				// value ChangePasswordAsk passes when a new password is chosen.
				bool hardware = newKeyContextProvider.Info.Hardware;
				for(;;)
				{
				    MaskedBuffer buffer;
                    string err = UI.GetPassword(BrowserSession_loc.LS(BrowserSession_loc.I.STR_NEW_KEY_CREATION), hardware ? 
                            BrowserSession_loc.LS(BrowserSession_loc.I.STR_TOKEN_PASSWORD) : BrowserSession_loc.LS(BrowserSession_loc.I.STR_NEW_KEY_PASSWORD),
						DateTime.Now.AddMinutes(10), out buffer, !hardware, newKeyContextProvider.Info.Hardware, passwordPolicy, false, context.newKeyContext);
				    if (err != null)
				        throw new GARDELIXException(err);

				    context.newKeyContext.Password = buffer.Copy ();
					// Only a hardware password can be checked here. A software key pair does not
					// exist until CreateCSRWithPassword generates it.
					if (hardware && !newKeyContextProvider.CheckPassword(context.newKeyContext)) continue;

                    try
					{
						CheckPasswordTriviality(buffer);
					}
					catch(GARDELIXException ex)
					{
						// When the user agrees to change a trivial password, a new nokeyContext
						// replaces any previous one after disposing it. It keeps the trivial
						// password as OldPassword and the new key context, so ChangePasswordInit
						// can continue for a user who has no key yet. The exception is rethrown in
						// every case, so context.Password stays unset.
						if(ex.Code == "CALL_CHANGE_PASSWORD")// пароль после запроса слабый
						{
							if (nokeyContext != null)
								nokeyContext.Dispose();
							nokeyContext = new PasswordContext
							{
								Id = Guid.NewGuid().ToString(),
								UserId = context.UserId,
								OldPassword = buffer.Copy(),
								cryptoProviderType = newKeyContextProvider.Info.Type,
								newKeyContext = context.newKeyContext,
								ChangePassword = true
							};
							throw;
						}
						throw;
					}
						
					context.Password = buffer.Copy ();
					break;
				}
			}
	    }
    }
}
