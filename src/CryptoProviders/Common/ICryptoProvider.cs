using System.Collections.Generic;
using GARDELIX.Passwords;
using GARDELIX.Tokens;

namespace GARDELIX.CryptoProviders.Common
{
    /// <summary>
    /// The names are stored in the registry and in key.cfg and are sent to the page, so they must
    /// stay as they are.
    /// </summary>
    public enum CryptoProviderType
    {
        Unknown = 0,
        Demo,
        CryptoPro_40,
        JaCarta2,
        MessagePro5,
        UKEP
    }

    public class CryptoProviderInfo
    {
        public bool Hardware { get; set; }
        public int SlotCount { get; set; }
        public CryptoProviderType Type { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One implementation per CryptoProviderType; CryptoRegistry creates and initializes the only
    /// instance of each.
    /// </summary>
    public interface ICryptoProvider
    {
        CryptoProviderInfo Info { get; }
        void Init();
        void Done();
        void GenerateKeyPair(CryptoContext context);
        byte[] MakeCertificateRequest(CryptoContext context);
        byte[] SignData(CryptoContext context, byte[] data);
        bool CheckPassword(CryptoContext context, bool newKey = false);
        void ChangePrivateKeyPassword(CryptoContext context);
        void StoreCertificate(CryptoContext context, byte[] certificate);
        bool ImportExistingKey(KeyConfig config);
        bool CheckCryptoContainerAvailable(CryptoContext context);
        List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts);
        void SaveMetadata(CryptoContext context, byte[] data);
        byte[] LoadMetadata(CryptoContext context);
        void TokenPluggedIn(PhysicalToken physicalToken);
        void TokenRemoved(PhysicalToken physicalToken);
        List<string> Enumerate();
        void DeleteKey(CryptoContext context);
        void ChangeSlot(CryptoContext context);
        int GetRemainingPasswordAttempts(CryptoContext context);
    }

    /// <summary>
    /// A container with the passwords and request data one operation on it needs.
    /// </summary>
    public class CryptoContext
    {
        public CryptoContext(CryptoContainer container)
        {
            Container = container;
        }

        public CryptoContainer Container { get; }
        public MaskedBuffer Password { get; set; }
        public MaskedBuffer NewPassword { get; set; }
        public CsrData CertificateRequestData { get; set; }
        public List<byte[]> lstCACertificates { get; set; }
        public List<byte[]> lstCRLs { get; set; }

        /// <summary>
        /// Wipes both passwords; the container stays.
        /// </summary>
        public void Destroy()
        {
            Password?.Dispose();
            Password = null;
            NewPassword?.Dispose();
            NewPassword = null;
        }
    }

    /// <summary>
    /// Byte search in a buffer.
    /// </summary>
    public class KPMatch
    {
        /// <summary>
        /// Index of the first occurrence of pattern in data, or -1.
        /// </summary>
        public static int indexOf(byte[] data, byte[] pattern)
        {
            for (int i = 0; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
