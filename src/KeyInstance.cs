using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography.X509Certificates;
using GARDELIX.Tokens;
using GARDELIX.Passwords;

namespace GARDELIX
{
	/// <summary>
	/// Представляет доступный для использования ключ ЭЦП.
	/// Представляет собой связанный экземпляр CryptoProvider, CryptoContainer, CryptoContext и сертификат.
	/// </summary>
	public class KeyInstance
	{
		/// <summary>
		/// Null when no certificate could be parsed, which is why the derived properties below use
		/// null checks.
		/// </summary>
		private protected CertificateParser Parser;

		/// <summary>
		/// Реализация криптографии, используемая этим ключом
		/// </summary>
		public ICryptoProvider CryptoProvider { get; }

		/// <summary>
		/// Готов ли ключ к использованию - пароль подобран и сертификат получен
		/// </summary>
		public bool Enabled { get; }

		/// <summary>
		/// Произольное сообщение о состоянии ключа
		/// </summary>
		public string Status { get; }

		/// <summary>
		/// Объект KeyConfig, представляющий установки для ключа пользователя в Application Settings
		/// </summary>
		public KeyConfig Config { get; }

		/// <summary>
		/// Объект CryptoContext, представляющий криптографический контекст для ключа.
		/// В случае физического токена - содержит карту контейнера - список сертификатов на токене.
		/// В случае виртуального токена (программный сертификат) содержит сертификат как токен
		/// </summary>
		public CryptoContext Context { get; }

		/// <summary>
		/// Объект X509Certificate2, экземпляр сертификата ключа.
		/// </summary>
		public X509Certificate2 Certificate { get; }

		/// <summary>
		/// Хранилище информации о ключе
		/// </summary>
		public CryptoContainer Container { get; }

		/// <summary>
		/// Признак того, что ключ сертифицирован ФСБ, содержит UKEP в идентификаторах
		/// </summary>
		public bool IsUKEP { get; }

		/// <summary>
		/// Содержит значение, показывающее является ли физический токен, используемый для текущего ключа, аппаратным ключом (true) или флешкой (false). По умолчанию false, если ключ канального уровня или не используется.
		/// </summary>
		public bool IsHardware
		{
			get { return CryptoProvider.Info.Hardware; }
		}

		/// <summary>
		/// Organization name taken from the issuer DN's O= component with double quotes stripped.
		/// For example O="ABC" gives ABC.
		/// </summary>
		public string Issuer
		{
			get
			{
				if (Parser != null && Parser.Issuer != null)
				{
					// Splitting on commas also splits a quoted value that itself contains a comma,
					// so the result is only the text up to that comma.
					foreach (string p in Parser.Issuer.Split(','))
					{
						string pp = p.TrimStart();
						if (pp.StartsWith("O="))
						{
							return pp.Substring(2).Replace("\"", string.Empty);
						}
					}
				}
				return null;
			}
		}

		public string NotBefore
		{
			get
			{
				// Local-time ISO-like format with no zone, for example 2024-01-31T09:05:00. Null
				// when there is no parser.
				return Parser?.NotBefore.ToString("yyyy-MM-dd'T'HH:mm:ss");
			}
		}
		public string NotAfter
		{
			get
			{
				return Parser?.NotAfter.ToString("yyyy-MM-dd'T'HH:mm:ss");
			}
		}

		public string OGRN
		{
			get
			{
				return Parser?.OGRNValue;
			}
		}

		public string OGRNIP
		{
			get
			{
				return Parser?.OGRNIPValue;
			}
		}

		/// <summary>
		/// Создать экземпляр на основе сертификата standalone ключа
		/// </summary>
		/// <param name="certificate">сертификат GOST3410_2012_256</param>
		public KeyInstance(X509Certificate2 certificate, bool isUKEP = false)
		{
			// When isUKEP is false nothing is initialized, so every property stays at its default,
			// including a null CryptoProvider and Container.
			if (isUKEP)
			{
				this.Config = new KeyConfig(certificate);
				this.Enabled = false;
				this.CryptoProvider = CryptoRegistry.GetInstance(CryptoProviderType.UKEP);
				this.Container = new CryptoContainer(CryptoProviderType.UKEP, this.Config.KeySerial, 0)
				{
					UserId = this.Config.KeyId,
					Certificate = certificate.RawData
				};
				this.Context = new CryptoContext(this.Container);
				this.Certificate = certificate;
				this.Parser = new CertificateParser(certificate);
				IsUKEP = true;

				// Status is left null when none of these checks hold. Valid is checked last, so it
				// overrides an earlier Expired or NotYetValid.
				if (this.Parser.Expired)
					this.Status = "Expired";
				if (this.Parser.NotYetValid)
					this.Status = "NotYetValid";
				if (this.Parser.Valid)
				{
					this.Enabled = true;
					this.Status = "OK";
				}
			}
		}

		/// <summary>
		/// Принять экземпляр криптоконтейнера и создаль и инициализировать CryptoProvider, Context.
		/// Также получить сертификат по данным контейнера.
		/// </summary>
		/// <param name="cryptoContainer">CryptoContainer для работы с ключом</param>
		public KeyInstance(CryptoContainer cryptoContainer)
		{
			// Status stays null as a sentinel until a certificate problem is found, and null at
			// the end means the key is usable.
			Enabled = false;
			Status = null;

			Container = cryptoContainer;
			IsUKEP = (cryptoContainer.Type == CryptoProviderType.UKEP);

			CryptoProvider = CryptoRegistry.GetInstance(cryptoContainer.Type);
			Context = new CryptoContext(cryptoContainer);
			
			try
			{
				// A missing or malformed certificate lands in the catch and marks the key
				// NoCertificate. In that case Parser is null, since it is assigned only after the
				// certificate parses.
				Certificate = new X509Certificate2(cryptoContainer.Certificate);
				Parser = new CertificateParser(Certificate);
				if (Parser.Expired)
					Status = "Expired";
				if (Parser.NotYetValid)
					Status = "NotYetValid";
			}
			catch
			{
				Certificate = null;
				Status = "NoCertificate";
			}
			if (Status == null)
			{
				Enabled = true;
				Status = "OK";
			}
			// Fills a missing organization from the certificate. This is written back only for
			// non-UKEP containers.
			if (Container.Organization == null && Parser?.Organization != null)
			{
				Container.Organization = Parser.Organization;
				if (!IsUKEP)
					Container.Persist();
			}
		}

		/// <summary>
		/// Создать экземпляр КЭП для ключа, хранимого на токене.
		/// В случае когда сертификат получен в файловой системе.
		/// </summary>
		/// <param name="physicalToken">Токен (папка, диск или аппаратное усройство), являющийся источником сертификата.</param>
		/// <param name="userId">Идентфикатор владельца</param>
		public KeyInstance(PhysicalToken physicalToken, string userId)
		{
			Enabled = false;
			Status = null;

			// The container is found or created from the token's metadata for this user before the
			// certificate is decoded.
			KeyMetadata km = physicalToken.GetKeyMetadata(userId);

			Container = CryptoRegistry.GetOrCreateContainer(physicalToken.CryptoProvider.Info.Type, physicalToken.Serial, km, userId);

			CryptoProvider = physicalToken.CryptoProvider;
			Context = new CryptoContext(Container);

			try
			{
				// km.Certificate is Base64. A null value or bad encoding throws, and this is
				// treated as NoCertificate.
				Certificate = new X509Certificate2(Convert.FromBase64String(km.Certificate));
				Parser = new CertificateParser(Certificate);
				if (Parser.Expired)
					Status = "Expired";
				if (Parser.NotYetValid)
					Status = "NotYetValid";
			}
			catch
			{
				Certificate = null;
				Status = "NoCertificate";
			}
			if (Status == null)
			{
				Enabled = true;
				Status = "OK";
			}
		}

		/// <summary>
		/// Работа с ключом, пароль который получен программно - для проверки пароля секции инициализации или для проверки пароля ключа Crypto Pro (там зашит дефолтный пароль), водный токен для поиска ключа токена Avest или схема с отдельным хранением паролей.
		/// </summary>
		/// <param name="password">Пароль.</param>
		/// <param name="newKey">Признак проверки пароля для нового ключа.</param>
		/// <returns>Возвращает значение, показывающее подошел ли пароль.</returns>
		public bool CheckPassword(MaskedBuffer password, bool newKey = false)
		{
			// Sets the password on the shared context, so later signing with this context uses the
			// last password checked, even if that check failed.
			Context.Password = password;
			return CryptoProvider.CheckPassword(Context, newKey);
		}

		/// <summary>
		/// Сохранить сертификат для ключа и записать его в регистри при необходимости.
		/// </summary>
		/// <param name="certificate">Массив байт в кодировке DER - отдается КриптоПро.</param>
		public void StoreCertificate(byte[] certificate)
		{
			Shared.Log($"Ключ({Container.Serial}:{Container.Slot}), сохранение сертификата, context: {(Context == null ? "(null)" : "not null")}");
			CryptoProvider.StoreCertificate(Context, certificate);
		}

		/// <summary>
		/// Получить метаинформацию о ключе в JSON формате.
		/// </summary>
		/// <returns>Метаинформация.</returns>
		public JObject JsonValue
		{
			get
			{
				// The certificate dates are added only when KeyId is set, and are null when the
				// certificate could not be loaded.
				JObject o = new JObject();
				o.Add("USER_ID", Container.UserId);
				o.Add("USER_NAME", Container.UserName);
				o.Add("ORGANIZATION", Container.Organization);
				o.Add("requestId", Container.RequestId);
				if (Container.KeyId != null)
				{
					o.Add("keyId", Container.KeyId);
					o.Add("notBefore", Certificate?.NotBefore);
					o.Add("notAfter", Certificate?.NotAfter);
					o.Add("OGRN", OGRN);
					o.Add("OGRNIP", OGRNIP);
				}
				// Keys with this placeholder user name are flagged so the page can offer to import
				// them.
				if (Container.UserName == Shared.STR_METADATA_IMPORT_REQUIRED)
				{
					o.Add("importRequired", true);
				}
				if (IsUKEP)
				{
					o.Add("ukep", true);
				}
				return o;
			}
		}

		/// <summary>
		/// Получить данные о сертификате владельца (DN - полное имя с ИНН и СНИЛС, ORGANIZATION - наименование организации, CERTIFICATE - сертификат, BASE64 - JSON representation)
		/// </summary>
		/// <returns>JSON представление DN и CERTIFICATE</returns>
		public JObject JsonDNAndCertificate
		{
			// Throws if Certificate is null. p.DN is spliced into JSON text as array content, so
			// it must already be valid JSON elements.
			get
			{
				CertificateParser p = new CertificateParser(Certificate);
				JObject providerProperties = JsonConvert.DeserializeObject<JObject>("{DN:[" + p.DN + "]}");
				providerProperties.Add("KEY_ID", Container.KeyId);
				if (Container.KeyId != null)
				{
					providerProperties.Add("notBefore", Certificate.NotBefore);
					providerProperties.Add("notAfter", Certificate.NotAfter);
				}
				providerProperties.Add("Issuer", Issuer);
				providerProperties.Add("ORGANIZATION", Container.Organization);
				providerProperties.Add("CERTIFICATE", Convert.ToBase64String(Certificate.RawData));
				return providerProperties;
			}
		}

		/// <summary>
		/// Подписать данные в соответствии с требованием block && isSignatureRequired
		/// </summary>
		/// <param name="dataToSign">Объект DataToSign, описывающий что подписывать</param>
		public void Sign(DataToSign dataToSign)
		{
			// Content and each file are signed separately with the same context, and every
			// signature is stored back on its own object.
			if (dataToSign.HasContent)
				dataToSign.Signature = CryptoProvider.SignData(Context, dataToSign.Data);
			if (dataToSign.HasFiles)
			{
				foreach (FileToSign f in dataToSign.FilesToSign)
					f.Signature = CryptoProvider.SignData(Context, f.FileData);
			}
			// Set even when there was nothing to sign.
			dataToSign.KeyId = Container.KeyId;
		}
	}
}
