/*
 * Implements the crypto-provider contract for a JaCarta-2 GOST token by forwarding each operation
 * to a Jacarta2PKCS11 wrapper attached to the currently plugged-in PhysicalToken. TokenPluggedIn
 * attaches that wrapper. Most operations then pass through Session, which opens a PKCS#11 session
 * on first use and logs in only when a password is given. The session and login persist across
 * later calls until Done or TokenRemoved tears them down. Init separately checks that the
 * installed driver DLL is recent enough.
 */
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.PKCS11Tokens;
using GARDELIX.Passwords;
using GARDELIX.Tokens;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using ObjectAttribute = Net.Pkcs11Interop.HighLevelAPI.IObjectAttribute;
using Mechanism = Net.Pkcs11Interop.HighLevelAPI.IMechanism;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Windows.Forms;

namespace GARDELIX.CryptoProviders
{
	/// <summary>
	/// Tracks one physical token at a time in ptoken, so each call acts on whichever token was last
	/// plugged in.
	/// </summary>
	public class Jacarta2 : ICryptoProvider
	{
		private PhysicalToken ptoken=null;
		/// <summary>
		/// Used as CKA_LABEL for the public key; the private key gets the same text with a suffix
		/// appended.
		/// </summary>
		private const String label = "Запрос создан, ожидается выпуск сертификата";

		/// <summary>
		/// Only RU and EN tables exist, and each holds the same four keys of enum I.
		/// </summary>
		private static readonly Dictionary<Language, Dictionary<I, String>> strings = new Dictionary<Language, Dictionary<I, string>> {
			{ Language.RU, new Dictionary<I, string> { { I.ERR_NO_TOKEN, "Токен не подключен" },
				{ I.ERR_NO_TOKEN2, "Токен не подключен - 2" }, { I.ERR_NO_DRIVER, "Драйвер не установлен" },
				{ I.ERR_DRIVER_VERSION, "Версия драйвера {0} меньше чем {1}" } } },
			{ Language.EN, new Dictionary<I, string> { { I.ERR_NO_TOKEN, "Token is not connected" },
				{ I.ERR_NO_TOKEN2, "Token is not connected - 2" },  { I.ERR_NO_DRIVER, "No token driver installed" },
				{ I.ERR_DRIVER_VERSION, "The driver version {0} is less than {1}" } } } };

		/// <summary>
		/// NO_LANGUAGE falls back to RU; any language other than RU or EN has no entry here, so the
		/// lookup would throw KeyNotFoundException.
		/// </summary>
		private static string LS(I id)
		{
			return Jacarta2.strings[LocalizableForm.language ==
				Language.NO_LANGUAGE ? Language.RU :
				LocalizableForm.language][id];
		}

		/// <summary>
		/// Encoded once when the type loads and reused by every key-pair generation. The 3410
		/// parameters go on both keys; the 3411 parameters go only on the public key.
		/// </summary>
		static readonly byte[] bGost3410Params = Utils.oid2bytes("1.2.643.2.2.35.1", true);
		static readonly byte[] bGostR3411_256 = Utils.oid2bytes("1.2.643.7.1.1.2.2", true);

		/// <summary>
		/// The as-cast yields null both when no physical token is attached and when its Token is
		/// some other wrapper type.
		/// </summary>
		Jacarta2PKCS11 Token { get { return ptoken?.Token as Jacarta2PKCS11; } }

		public Jacarta2()
		{
			Info = new CryptoProviderInfo { Hardware = true, SlotCount = 4, Type = CryptoProviderType.JaCarta2, Name = "JaCarta-2 ГОСТ" };
		}

		public CryptoProviderInfo Info { get; }

		/// <summary>
		/// Order matters: both null checks run before any wrapper call. An existing session or
		/// login is reused rather than reopened, so a later password argument is ignored once
		/// logged in.
		/// </summary>
		void Session(String serial, MaskedBuffer password=null)
		{
			if (ptoken == null)
				throw new GARDELIXException(LS(I.ERR_NO_TOKEN), "TOKEN_UNPLUGGED");
			if (Token == null)
				throw new GARDELIXException(LS(I.ERR_NO_TOKEN2), "TOKEN_UNPLUGGED");
			if (!Token.HasSession)
				Token.OpenSession(serial);
			if (password != null && !Token.LoggedIn)
				Token.Login(password);
		}

		public void ChangePrivateKeyPassword(CryptoContext context)
		{
			Session(context.Container.Serial);
			Token.ChangePIN(context.Password, context.NewPassword);
		}

		public bool CheckPassword(CryptoContext context, bool newKey = false)
		{
			Session(context.Container.Serial);
			// Logging out first makes Login actually test this password instead of an earlier
			// successful login masking a wrong one.
			if (Token.LoggedIn) Token.Logout();
			return Token.Login(context.Password);
		}

		public void Done()
		{
			if (Token != null)
			{
				// The finally makes Dispose run even if CloseSession throws. The disposed wrapper
				// stays attached to ptoken until TokenRemoved clears it.
				try { if (Token.HasSession) Token.CloseSession(); }
				finally
				{
					Token.Dispose();
				}
			}
		}

		public void GenerateKeyPair(CryptoContext context)
		{
			Session(context.Container.Serial, context.Password);
			Mechanism mechanism = PKCS11Token.Factories.MechanismFactory.Create(CKM.CKM_GOSTR3410_KEY_PAIR_GEN);
			List<ObjectAttribute> privateKeyAttributes = new List<ObjectAttribute>() {
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label + " (закрытый ключ)"),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_GOSTR3410_PARAMS, bGost3410Params),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, true),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_GOSTR3410),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, "gardelix")
			};
			List<ObjectAttribute> publicKeyAttributes = new List<ObjectAttribute>() {
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_GOSTR3410_PARAMS, bGost3410Params),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_GOSTR3411_PARAMS, bGostR3411_256),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_GOSTR3410),
				PKCS11Token.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, "gardelix")
			};
			// For example, Slot 2 gives "slot[2][new]", the name for keys that do not yet have an
			// issued certificate.
			String slot = String.Format("slot[{0}][new]", context.Container.Slot);
			// Each Delete call removes every matching object, so one call each clears the leftover
			// keys and certificate for this slot before a fresh pair is made.
			Token.DeletePrivateKey(slot);
			Token.DeletePublicKey(slot);
			Token.DeleteCertificate(slot);
			Token.GenerateKeyPair(mechanism, publicKeyAttributes, privateKeyAttributes);
			// The pair is created with the shared CKA_ID "gardelix" and only gets its slot-specific
			// id here, so this must follow GenerateKeyPair.
			Token.SetKeyId(slot);
		}

		public void Init()
		{
			// The DLL is loaded only to read its file version and is freed again before the
			// comparison, so the handle is released whether or not the check throws.
			IntPtr hModule = NativeMethods.LoadLibrary("jcPKCS11-2.dll");
			if (hModule == IntPtr.Zero)
				throw new Exception(Jacarta2.LS(I.ERR_NO_DRIVER));
			StringBuilder filename = new StringBuilder(512);
			NativeMethods.GetModuleFileName(hModule, filename, filename.Capacity);
			FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(filename.ToString());
			Version driverVersion = new Version(fileVersionInfo.FileMajorPart, 
				fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, 
				fileVersionInfo.FilePrivatePart);
			// Version compares component by component. For example, a driver at 2.4.0.2900 is
			// below 2.4.0.2923 and makes Init throw.
			Version minVersion = new Version("2.4.0.2923");
			NativeMethods.FreeLibrary(hModule);
			if (driverVersion.CompareTo(minVersion) < 0)
				throw new Exception(String.Format(Jacarta2.LS(I.ERR_DRIVER_VERSION), driverVersion.ToString(), minVersion.ToString()));
		}

		public byte[] MakeCertificateRequest(CryptoContext context)
		{
			Session(context.Container.Serial, context.Password);
			Dictionary<String, String> sanExtension = new Dictionary<string, string>();
			Dictionary<String, String> kuExtension = new Dictionary<string, string>();
			kuExtension.Add("keyUsage", String.Join<BasicKeyUsages>(",", context.CertificateRequestData.BasicKeyUsage.usages));
			kuExtension.Add("extendedKeyUsage", String.Join(",", context.CertificateRequestData.ExtendedKeyUsage.usages));
			List<string> policies = new List<string>();
			int policylen = 0;
			// Treats derPolicy as colon-separated two-digit hex bytes, so (Length+1)/3 counts the
			// bytes. For example, "2A:85:03" has length 8, giving 3 bytes and the entry
			// "30:05:06:03:2A:85:03". Each policy adds len+4 to the outer length for its two tags
			// and two length bytes.
			foreach (String policy in context.CertificateRequestData.CertificatePolicies.policies)
			{
				String derPolicy = Utils.oid2der(policy, false);
				int len = (derPolicy.Length + 1) / 3;
				policylen += len + 4;
				policies.Add("30:" + string.Format("{0:X2}", len + 2) + ":06:" + string.Format("{0:X2}", len) + ":" + derPolicy);
			}
			String critical = (context.CertificateRequestData.CertificatePolicies.critical ? "critical," : "");
			// Every length is written as a single two-digit hex byte. The optional "critical,"
			// prefix marks the policies extension as critical.
			kuExtension.Add("2.5.29.32", critical + "DER:30:" + string.Format("{0:X2}", policylen) + ":" + string.Join(":", policies));
			// These two extensions are added verbatim as fixed DER values on every request.
			// sanExtension stays empty.
			kuExtension.Add("1.3.6.1.4.1.311.21.7", "DER:30:10:06:08:2A:85:03:02:02:2E:00:08:02:01:01:02:01:00");
			kuExtension.Add("1.2.643.100.111", "DER:0C:5A:D0:A1:D0:9A:D0:97:D0:98:20:22:D0:9A:D1:80:D0:B8:D0:BF:D1:82:D0:BE:D1:82:D0:BE:D0:BA:D0:B5:D0:BD:20:32:20:D0:AD:D0:9F:22:20:D0:B2:20:D1:81:D0:BE:D1:81:D1:82:D0:B0:D0:B2:D0:B5:20:D0:B8:D0:B7:D0:B4:D0:B5:D0:BB:D0:B8:D1:8F:20:4A:61:43:61:72:74:61:20:D0:93:D0:9E:D0:A1:D0:A2");
			byte[] csr = Token.CreateCSR(
				context.CertificateRequestData.DistinguishedName,
				sanExtension,
				kuExtension
			);
			return csr;
		}

		public byte[] SignData(CryptoContext context, byte[] data)
		{
			Session(context.Container.Serial, context.Password);
			return Token.Pkcs7Sign(context, data, 1u);
		}

		public void StoreCertificate(CryptoContext context, byte[] certificate)
		{
			// Stores the certificate on the token first and then records it on the physical token
			// under the container's UserId. No login is needed because no password is passed to
			// Session.
			Session(context.Container.Serial);
			Token.StoreCertificate(context, certificate);
			ptoken.StoreCertificate(context.Container.UserId, certificate);
		}

		public bool ImportExistingKey(KeyConfig config)
		{
			if (ptoken == null)
				throw new GARDELIXException(LS(I.ERR_NO_TOKEN), "TOKEN_UNPLUGGED");
			// Needs no session. It returns true whenever ImportLegacyKey does not throw.
			ptoken.ImportLegacyKey(config);
			return true;
		}

		public bool CheckCryptoContainerAvailable(CryptoContext context)
		{
			// Only checks that a physical token is attached; it does not open a session or check
			// the wrapper.
			return ptoken != null;
		}

		public List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts)
		{
			Session(context.Container.Serial);
			// Searches as many slots as Info declares, which the constructor sets to 4.
			return Token.SearchForCertificates(Info.SlotCount, knownCerts);
		}

		public void SaveMetadata(CryptoContext context, byte[] data)
		{
			Session(context.Container.Serial);
			Token.SaveMetadata(data);
		}

		public byte[] LoadMetadata(CryptoContext context)
		{
			Session(context.Container.Serial);
			return Token.LoadMetadata();
		}

		public void TokenPluggedIn(PhysicalToken physicalToken)
		{
			// Plugging in the same token again keeps the existing wrapper, so its session and
			// login survive.
			if (ptoken != physicalToken)
			{
				ptoken = physicalToken;
				ptoken.Token = new Jacarta2PKCS11();
			}
		}

		public void TokenRemoved(PhysicalToken physicalToken)
		{
			// After this, Token returns null and Session throws the ERR_NO_TOKEN2 error until a
			// token is plugged in again.
			Done();
			ptoken.Token = null;
		}

		public List<String> Enumerate()
		{
			// Uses a fresh wrapper independent of ptoken, so enumeration works with no token
			// attached.
			return (new Jacarta2PKCS11()).Enumerate();
		}

		public void DeleteKey(CryptoContext context)
		{
			int slot = context.Container.Slot;
			// For example, Slot 1 with a certificate gives "slot[1][active]"; without one it gives
			// "slot[1][new]". Metadata is removed only when DeleteAll reports success.
			String region = (context.Container.Certificate == null ? "new" : "active");
			String key = String.Format("slot[{0}][{1}]", slot, region);
			if (Token.DeleteAll(key))
			{
				ptoken.RemoveKeyMetadata(context.Container);
			}
		}

		public void ChangeSlot(CryptoContext context)
		{
			Session(context.Container.Serial);
			Token.UnloadAll();
		}

		public int GetRemainingPasswordAttempts(CryptoContext context)
		{
			// Returns a fixed 10 without querying the token.
			return 10;
		}

		/// <summary>
		/// Keys into the strings table used by LS.
		/// </summary>
		private enum I { ERR_NO_TOKEN, ERR_NO_TOKEN2, ERR_NO_DRIVER, ERR_DRIVER_VERSION };
	}
}
