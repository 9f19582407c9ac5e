using System;
using System.Collections.Generic;
using System.Linq;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.CryptoPro;
using GARDELIX.Tokens;

namespace GARDELIX.Data
{
    /// <summary>
    /// The one instance of each crypto provider, and the known key containers: software containers
    /// live in the registry, token containers only here, for as long as their token is plugged.
    /// </summary>
    public static class CryptoRegistry
    {
        private static readonly object locker = new object();
        private static readonly Dictionary<CryptoProviderType, ICryptoProvider> instances = new Dictionary<CryptoProviderType, ICryptoProvider>();
        private static readonly List<CryptoContainer> tokenContainers = new List<CryptoContainer>();

        public static Dictionary<CryptoProviderType, CryptoProviderInfo> CryptoProviders { get; } = new Dictionary<CryptoProviderType, CryptoProviderInfo>();

        /// <summary>
        /// The names the page uses for the providers.
        /// </summary>
        public static Dictionary<string, CryptoProviderType> Aliases { get; } = new Dictionary<string, CryptoProviderType>();

        static CryptoRegistry()
        {
            Register(new DemoProvider(), "demo");
            Register(new CryptoPro4(), "cryptopro");
            Register(new Jacarta2(), "jacarta2");
            Register(new CryptoProviders.MessagePro.MessagePro(), "messagepro");
            Register(new GARDELIX.CryptoProviders.UKEP.UKEP(), "ukep");
        }

        /// <summary>
        /// A provider whose Init fails is left out.
        /// </summary>
        private static void Register(ICryptoProvider provider, string alias)
        {
            try
            {
                provider.Init();
            }
            catch (Exception e)
            {
                Shared.Log("Криптопровайдер " + provider.Info.Name + " не будет использоваться");
                Shared.Log(e);
                return;
            }
            instances.Add(provider.Info.Type, provider);
            CryptoProviders.Add(provider.Info.Type, provider.Info);
            Aliases.Add(alias, provider.Info.Type);
        }

        public static ICryptoProvider GetInstance(CryptoProviderType type)
        {
            instances.TryGetValue(type, out ICryptoProvider provider);
            return provider;
        }

        /// <summary>
        /// The type whose display name is given, or Unknown.
        /// </summary>
        public static CryptoProviderType ByName(string name)
        {
            foreach (var pair in CryptoProviders)
                if (pair.Value.Name == name)
                    return pair.Key;
            return CryptoProviderType.Unknown;
        }

        /// <summary>
        /// Read anew on every call: the registry's containers (and the store's UKEP certificates),
        /// then those of the tokens plugged now.
        /// </summary>
        public static List<CryptoContainer> CryptoContainers
        {
            get
            {
                var containers = CryptoContainer.EnumerateAll();
                var tokens = NativeMessagingHost.getTokenManager();
                lock (locker)
                    containers.AddRange(tokenContainers.Where(c => tokens?.GetPhysicalToken(c.Serial) != null));
                return containers;
            }
        }

        /// <summary>
        /// Software containers are in the registry once persisted; token containers are kept here.
        /// </summary>
        public static void AddCryptoContainer(CryptoContainer container)
        {
            if (!CryptoProviders[container.Type].Hardware)
                return;
            lock (locker)
                if (!tokenContainers.Contains(container))
                    tokenContainers.Add(container);
        }

        public static void RemoveCryptoContainer(CryptoContainer container)
        {
            lock (locker)
                tokenContainers.Remove(container);
            container.Destroy();
        }

        /// <summary>
        /// The token container in that slot, or null.
        /// </summary>
        public static CryptoContainer Existing(CryptoProviderType type, string serial, int slot)
        {
            lock (locker)
                return tokenContainers.FirstOrDefault(c => c.Type == type && c.Serial == serial && c.Slot == slot);
        }

        public static CryptoContainer GetOrCreateContainer(CryptoProviderType type, string serial, KeyMetadata metadata, string userId)
        {
            var container = Existing(type, serial, metadata.Slot);
            if (container == null)
            {
                container = new CryptoContainer(type, serial, metadata.Slot);
                container.UpdateFromMetadata(metadata, userId);
                AddCryptoContainer(container);
            }
            return container;
        }

        public static void UpdateOrCreateContainer(PhysicalToken token, string userId, KeyMetadata metadata)
        {
            GetOrCreateContainer(token.Class, token.Serial, metadata, userId).UpdateFromMetadata(metadata, userId);
        }

        /// <summary>
        /// Drops the containers of this token whose user has no key on it any more.
        /// </summary>
        public static void RemoveOrphanContainers(PhysicalToken token)
        {
            var keys = token.Keys;
            lock (locker)
                tokenContainers.RemoveAll(c => c.Type == token.Class && c.Serial == token.Serial && !keys.Contains(c.UserId));
        }
    }
}
