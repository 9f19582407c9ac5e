/*
 * Implements the crypto provider contract without real key material. It reports itself as a
 * single-slot software provider of type Demo and accepts one fixed password. Signing returns a
 * plain SHA-1 digest, and certificates are stored through the context's container.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Tokens;

namespace GARDELIX.CryptoProviders
{
    public class DemoProvider : ICryptoProvider
    {
        public DemoProvider()
        {
            // Set only here; Info has no setter, so it stays fixed for the object's lifetime.
            this.Info = new CryptoProviderInfo()
            {
                Hardware = false,
                SlotCount = 1,
                Type = CryptoProviderType.Demo,
                Name = "Demo"
            };
        }
        /// <summary>
        /// Init and Done hold no state, so they can be called in any order or not at all.
        /// </summary>
        public void Init()
        {
        }

        public void Done()
        {
        }

        public void GenerateKeyPair(CryptoContext context)
        {
        }

        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            // Returns an empty array rather than null, so callers can check Length without a null
            // test.
            return new byte[0];
        }

        public byte[] SignData(CryptoContext context, byte[] data)
        {
            // No key is involved: the result is always the 20-byte SHA-1 digest, and equal data
            // gives equal output. A null data array makes ComputeHash throw ArgumentNullException.
            SHA1Managed sha1 = new SHA1Managed();
            return sha1.ComputeHash(data);
        }

        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            // The newKey flag is ignored. The match against the fixed literal is an exact,
            // case-sensitive string comparison.
            return context.Password.CopyText() == "123456";
        }

        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            CryptoContainer container = context.Container;
            // The certificate is assigned before Persist so the saved container state includes it.
            container.Certificate = certificate;
            container.Persist();
        }

        public bool ImportExistingKey(KeyConfig config)
        {
            throw new NotImplementedException();
        }

        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            // Reports the container as present for any context.
            return true;
        }

        public CryptoProviderInfo Info { get; }

        public List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts)
        {
            throw new NotImplementedException();
        }

        public void SaveMetadata(CryptoContext context, byte[] data)
        {
            throw new NotImplementedException();
        }

        public byte[] LoadMetadata(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public void TokenPluggedIn(PhysicalToken physicalToken)
        {
            throw new NotImplementedException();
        }

        public void TokenRemoved(PhysicalToken physicalToken)
        {
            throw new NotImplementedException();
        }

        public List<string> Enumerate()
        {
            throw new NotImplementedException();
        }

        public void DeleteKey(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public void ChangeSlot(CryptoContext context)
        {
            throw new NotImplementedException();
        }

        public int GetRemainingPasswordAttempts(CryptoContext context)
        {
            // Constant: the count never goes down, even after a failed CheckPassword.
            return 100;
        }
    }
}
