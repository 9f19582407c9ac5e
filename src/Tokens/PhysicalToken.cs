/*
 * Represents one plugged-in token of a crypto provider and keeps its key metadata, a TokenMetadata
 * map from id to KeyMetadata, both in memory and on the token. On construction it loads and
 * inflates the stored metadata, adds entries for legacy certificates the provider finds, and
 * passes every entry to CryptoRegistry before calling RemoveOrphanContainers. Later edits change
 * the in-memory map and write the whole of it back through SaveMetadata. SaveMetadata serializes
 * the map to JSON, and the Metadata setter deflates it and stores it through the provider.
 */
using GARDELIX.CryptoProviders;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using GARDELIX.CryptoProviders.PKCS11Tokens;
using Newtonsoft.Json;
using GARDELIX.CryptoProviders.Common;
using System.IO;
using GARDELIX.Data;
using System.Security.Cryptography;
using System.IO.Compression;
using Net.Pkcs11Interop.HighLevelAPI;
using ObjectHandle = Net.Pkcs11Interop.HighLevelAPI.IObjectHandle;

namespace GARDELIX.Tokens
{
    public class PhysicalToken
    {
        /// <summary>
        /// Вспомогательный контекст криптоконтейнера для использования в CryptoProvider-е.
        /// </summary>
        private CryptoContext fakeContext;
        
        /// <summary>
        /// Метаданные этого токена.
        /// </summary>
        private TokenMetadata tokenMetadata;

        /// <summary>
        /// Список ключей, с которыми мы работали с этим токеном. 
        /// </summary>
        private Dictionary<string, KeyInstance> keyInstances;

        /// <summary>
        /// Token is assigned from outside, and DeleteMetadata, GetTokenInfoExtended and
        /// DeleteObject need it set first.
        /// </summary>
        public PKCS11Token Token { get; set; }

        public ICryptoProvider CryptoProvider { get; }

        /// <summary>
        /// Конструктор, вызывается при подключении токена.
        /// </summary>
        /// <param name="cryptoProvider"></param>
        /// <param name="serial"></param>
        public PhysicalToken(ICryptoProvider cryptoProvider, string serial)
        {
            Shared.Log("создан PhysicalToken, провайдер: " + cryptoProvider.Info.Name + ", серийник: " + serial);
            this.CryptoProvider = cryptoProvider;
            // The helper context wraps a container built from the provider type, the serial and
            // -1. It is the context passed to the provider's metadata and legacy-certificate
            // calls, and Serial is read back from it.
            this.fakeContext = new CryptoContext(new CryptoContainer(cryptoProvider.Info.Type, serial, -1));
            // TokenPluggedIn runs before keyInstances and tokenMetadata are assigned, so anything
            // it calls back on this object sees them null.
            this.CryptoProvider.TokenPluggedIn(this);
            
            this.keyInstances = new Dictionary<string, KeyInstance>();

            // When ReadToken saves, it has already assigned tokenMetadata itself, and this line
            // assigns the same map again.
            this.tokenMetadata = ReadToken();
            Shared.Log("загружены метаданные: " + (tokenMetadata == null ? "(null)" : tokenMetadata.ToString()));


            // ReadToken never returns null because ParseMetadata turns missing or bad data into an
            // empty map, so on a blank token this loop runs zero times.
            foreach (var pair in tokenMetadata)
            {
                CryptoRegistry.UpdateOrCreateContainer(this, pair.Key, pair.Value);
            }

            CryptoRegistry.RemoveOrphanContainers(this);
            Shared.Log("PhysicalToken, провайдер: " + cryptoProvider.Info.Name + ", серийник: " + serial + " - обзор завершен");
        }

        /// <summary>
        /// Класс токена. То есть - PKCS11, реже - RNG
        /// </summary>
        public CryptoProviderType Class { get => this.CryptoProvider.Info.Type; }

        /// <summary>
        /// Серийный номер токена
        /// </summary>
        public string Serial { get => this.fakeContext.Container.Serial; }

        /// <summary>
        /// Распаковка метаданных
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        static byte[] Decompress(byte[] input)
        {
            // Inflates raw DEFLATE data with no zlib or gzip header, the same format that Compress
            // produces, so the two round-trip.
            MemoryStream result = new MemoryStream();

            using (var memStream = new MemoryStream(input))
            using (var decompressor = new DeflateStream(memStream, CompressionMode.Decompress))
            {
                decompressor.CopyTo(result);
            }

            result.Position = 0;
            return result.ToArray();
        }

        /// <summary>
        /// Упаковка метаданных
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] Compress(byte[] input)
        {
            using (var stream = new MemoryStream())
            {
                using (var compressor = new DeflateStream(stream, CompressionMode.Compress))
                {
                    new MemoryStream(input).CopyTo(compressor);
                    compressor.Close();// сбрасываем остатки
                    // ToArray must come after Close, because the final deflate block is written
                    // only when the compressor is closed, and a closed MemoryStream still allows
                    // ToArray.
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Re-keys one entry. Only when userId is present is its entry removed, keyMetadata stored
        /// under legacyUserId (replacing any entry already there) and the map saved. Otherwise
        /// nothing changes and nothing is written.
        /// </summary>
        public void MetadataChanged(string userId, string legacyUserId, KeyMetadata keyMetadata)
        {
            if(this.tokenMetadata.ContainsKey(userId))
            {
                this.tokenMetadata.Remove(userId);
                this.tokenMetadata[legacyUserId] = keyMetadata;
                this. SaveMetadata();
            }
        }

        /// <summary>
        /// Получить экземпляр ключа.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public KeyInstance GetKeyInstance(string userId)
        {
            Shared.Log("PhysicalToken(" + Serial + ").GetKeyInstance(" + userId + ")");
            KeyInstance key;
            // Instances are cached per userId, so repeated calls return the same KeyInstance for
            // the life of this token object.
            if(!keyInstances.TryGetValue(userId, out key))
            {
                key = new KeyInstance(this, userId);
                keyInstances.Add(userId, key);
            }
            return key;
        }

        /// <summary>
        /// Метаданные токена.
        /// </summary>
        private byte [] bMetadata = null;
        public byte[] Metadata
        {
            get
            {
                // The load is lazy but only sticks on success: while bMetadata stays null, every
                // read asks the provider again, so a token without valid metadata is re-read each
                // time.
                if(bMetadata == null)
                {
                    byte[] bCompressedMetadata = CryptoProvider.LoadMetadata(fakeContext);
                    try
                    {
                        // When nothing is stored, bMetadata is null here. GetString then throws,
                        // and the catch keeps it null, as it does for data that does not inflate.
                        bMetadata = bCompressedMetadata == null? null : PhysicalToken.Decompress(bCompressedMetadata);
                        string json = System.Text.Encoding.UTF8.GetString(bMetadata);
                        // A value is kept only if it inflates and its UTF-8 JSON deserializes to a
                        // non-null TokenMetadata, and the literal JSON text null is rejected the
                        // same way.
                        if (json == "null" || JsonConvert.DeserializeObject<TokenMetadata>(json) == null) bMetadata = null;
                    }
                    catch 
                    { 
                        bMetadata = null;
                    }    
                }
                return bMetadata;
            }
            set
            {
                // The cache holds the uncompressed bytes while the provider receives the deflated
                // form. The cache is assigned before Compress runs, so a null value is cached and
                // then fails in Compress when the MemoryStream is built.
                this.bMetadata = value;
                CryptoProvider.SaveMetadata(fakeContext, PhysicalToken.Compress(value));
            }
        }

        /// <summary>
        /// Only the byte cache is cleared. The in-memory tokenMetadata map keeps its entries, and
        /// the next Metadata read goes back to the provider.
        /// </summary>
        public void DeleteMetadata()
        {
            this.Token.DeleteMetadata();
            this.bMetadata = null;
        }

        public TokenInfoExtended GetTokenInfoExtended()
        {
            return this.Token.GetExtendedInfo(this.Serial);
        }

        /// <summary>
        /// Прочитать метаданные, неучтенные ключи
        /// исоздать контейнеры для них
        /// </summary>
        /// <returns></returns>
        private TokenMetadata ReadToken()
        {
            TokenMetadata metadata = ParseMetadata();

            Shared.Log("Токен " + Serial + ": поиск ключей gardelix");

            try
            {
                // occupiedSlots collects the slot of every existing entry and is passed to the
                // provider's legacy search together with the helper context.
                var occupiedSlots = new List<int>();
                var sha1 = new SHA1Managed();

                foreach (var meta in metadata.Values)
                {
                    occupiedSlots.Add(meta.Slot);
                }

                List<KeyValuePair<int, byte[]>> legacyCerts = CryptoProvider.SearchForLegacyCertificates(this.fakeContext, occupiedSlots);

                bool needToSave = false;
                if (legacyCerts != null)
                {
                    foreach (var slot in legacyCerts)
                    {
                        // Example: serial 1234 and slot 2 give the container id isFront-1234-2,
                        // and an entry under that id means the certificate is already known.
                        var containerId = string.Format("isFront-{0}-{1}", Serial, slot.Key);
                        Shared.Log($"Токен {Serial}: найден сертификат gardelix в слоте {slot.Key}, есть метаданные = {metadata.ContainsKey(containerId)}");

                        if (metadata.ContainsKey(containerId)) continue;

                        // The fingerprint is the SHA-1 of the certificate bytes as upper-case hex
                        // without dashes, so a hash starting 0A 1B gives text starting 0A1B. It is
                        // compared with KeyId of every entry so that a certificate recorded under
                        // another id is not added twice.
                        var fingerPrint = BitConverter.ToString(sha1.ComputeHash(slot.Value)).Replace("-", "");

                        bool found = false;
                        foreach (var meta in metadata.Values)
                        {
                            if (meta.KeyId == fingerPrint)
                            {
                                found = true;
                                Shared.Log($"Токен {Serial}: сертификат gardelix в слоте {slot.Key} совпадает с метаданными {meta.UserName}");
                            }
                        }

                        // На токене есть сертификат gardelix, не имеющий метаданных.
                        if (found)
                        {
                            // такой контейнер нашелся, слот валидный, наверное уже запись есть в реестре кэша
                            continue;
                        }

                        // The new entry stores the certificate in Base64, its slot and
                        // fingerprint, and Shared.STR_METADATA_IMPORT_REQUIRED as the user name.
                        var newMeta = new KeyMetadata
                        {
                            Certificate = Convert.ToBase64String(slot.Value, Base64FormattingOptions.None),
                            Slot = slot.Key,
                            KeyId = fingerPrint,
                            UserName = Shared.STR_METADATA_IMPORT_REQUIRED
                        };

                        Shared.Log("Токен " + Serial + ": добавляю сертификат gardelix к метаданным");
                        metadata.Add(containerId, newMeta);

                        needToSave = true;
                    }
                }

                if (needToSave)
                {
                    Shared.Log("Токен " + Serial + ": сохраняю метаданные " + metadata.ToString());
                    // tokenMetadata must be set before SaveMetadata, because SaveMetadata
                    // serializes that field and not the local map.
                    this.tokenMetadata = metadata;
                    SaveMetadata();
                    Shared.Log("Токен " + Serial + ": метаданные сохранены");
                }

            }
            catch (Exception e)
            {
                // Any failure in the search or the save is only logged. The map is still returned
                // with any entries added before the failure, which may not have been saved.
                Shared.Log(e.ToString());
            }

            Shared.Log("Токен " + Serial + ": поиск ключей gardelix завершен");
            return metadata;
        }

        private void SaveMetadata()
        {
            // Writes the whole map by serializing it to JSON and UTF-8 and passing it through the
            // Metadata setter, which caches the bytes and stores them deflated.
            this.Metadata = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this.tokenMetadata));
        }

        private TokenMetadata ParseMetadata()
        {
            // Reading Metadata may trigger the lazy load. A null result makes GetString throw, and
            // the catch then yields an empty map.
            byte[] bMetadata = this.Metadata;

            TokenMetadata metadata;
            try
            {
                metadata = JsonConvert.DeserializeObject<TokenMetadata>(Encoding.UTF8.GetString(bMetadata));
                if (metadata == null) metadata = new TokenMetadata();
            }
            catch
            {
                metadata = new TokenMetadata();
            }

            return metadata;
        }

        /// <summary>
        /// Returns a copy of the ids, so callers can enumerate it while the map changes.
        /// </summary>
        public List<string> Keys { get => new List<string>(this.tokenMetadata.Keys); }

        public KeyMetadata GetKeyMetadata(string UserId)
        {
            if(this.tokenMetadata != null && this.tokenMetadata.TryGetValue(UserId, out KeyMetadata metadata)) return metadata;
            return null;
        }

        /// <summary>
        /// Returns the lowest slot from 0 to SlotCount-1 that no entry uses, or -1 if all are
        /// taken. When UserId names an existing entry, the scan stops there and returns that
        /// entry's slot if it has no certificate yet, otherwise -1. Example: SlotCount 3, entries
        /// on slots 0 and 2 and no UserId leave slots as [1], so 1 is returned.
        /// </summary>
        public int GetFreeSlot(string UserId = null)
        {
            Shared.Log("Поиск свободного слота");

            var slots = new List<int>(Enumerable.Range(0, CryptoProvider.Info.SlotCount));

            foreach (var userName in tokenMetadata.Keys)
            {
                var meta = tokenMetadata[userName];

                if(UserId != null && UserId == userName)
                {
                    Shared.Log($"слот {meta.Slot} занят тем же userId = {userName}");

                    if (meta.Certificate == null) return meta.Slot;
                    return -1;
                }

                // List.Remove drops only the first match and ignores values not in the list, so
                // duplicate or out-of-range slots in metadata do not throw.
                slots.Remove(meta.Slot);
                Shared.Log($"слот {meta.Slot} занят");
            }

            return (slots.Count == 0) ? -1 : slots[0];
        }

        public bool SlotOccupied(int Slot)
        {
            // A linear scan over all entries that, unlike GetFreeSlot, does not look at whether
            // the entry has a certificate.
            foreach (var userName in tokenMetadata.Keys)
            {
                var meta = tokenMetadata[userName];
                if (meta.Slot == Slot) return true;
            }
            return false;
        }

        /// <summary>
        /// Сохранить метаданные в памяти и на токене для новых ключей
        /// вызывается после создания нового ключа
        /// </summary>
        public void NewKey(CryptoContainer container, byte[] bCSR)
        {
            try
            {
                bool needAddMetadata = false;

                // An existing entry for the user keeps its name and slot, and only RequestId and
                // Request are overwritten. A new entry takes UserName and Slot from the container.
                if (!this.tokenMetadata.TryGetValue(container.UserId, out KeyMetadata meta))
                {
                    meta = new KeyMetadata
                    {
                        UserName = container.UserName,
                        Slot = container.Slot
                    };
                    needAddMetadata = true;
                }

                meta.RequestId = container.RequestId;
                meta.Request = Convert.ToBase64String(bCSR, Base64FormattingOptions.None);

                if (needAddMetadata) this.tokenMetadata.Add(container.UserId, meta);

                SaveMetadata();
            }
            catch(Exception e1)
            {
                // Failures are logged here and then passed on to the caller.
                Shared.Log(e1.ToString());
                throw e1;
            }
            
        }

        public void StoreCertificate(string userId, byte[] certificate)
        {
            Shared.Log("сохранение метаданных для UserId " + userId);

            // The user must already have an entry, for example one created by NewKey. Otherwise
            // GetKeyMetadata returns null and the next line throws a NullReferenceException.
            KeyMetadata meta = this.GetKeyMetadata(userId);
            meta.KeyId = Utils.Fingerprint(certificate);
            meta.Certificate = Convert.ToBase64String(certificate);
            // Once the certificate is stored, the pending request and its id are cleared from the
            // entry.
            meta.Request = null;
            meta.RequestId = null;

            SaveMetadata();
        }

        public void RemoveKeyMetadata(CryptoContainer container)
        {
            // Removing a missing UserId changes nothing, but the map is saved either way.
            this.tokenMetadata.Remove(container.UserId);
            SaveMetadata();
        }

        /// <summary>
        /// Moves the entry for config.UserId to config.LegacyUserId with config.UserName as its new
        /// name. If LegacyUserId already has an entry, that entry is kept, while the one under
        /// UserId is still removed and the map is saved.
        /// </summary>
        public void ImportLegacyKey(KeyConfig config)
        {
            Shared.Log("config: " + (config == null ? "null": config.ToString()));
            KeyMetadata meta = this.GetKeyMetadata(config.UserId);

            Shared.Log($"metadata: {meta}");

            if (meta != null)
            {
                meta.UserName = config.UserName;
                Shared.Log("Импорт ключа gardelix " + config.UserId + " -> " + config.LegacyUserId + ", metadata: " + meta.ToString());
                Shared.Log("tokenMetadata: " + tokenMetadata.ToString());

                var result = this.tokenMetadata.Remove(config.UserId);
                Shared.Log($"Удаляю ключ {config.UserId}: {result}");

                Shared.Log("Добавляю ключ " + config.LegacyUserId);

                if (!this.tokenMetadata.ContainsKey(config.LegacyUserId))
                {
                    this.tokenMetadata.Add(config.LegacyUserId, meta);
                }

                Shared.Log("tokenMetadata: " + tokenMetadata.ToString());

                SaveMetadata();
                Shared.Log("Сохранил обновленные данные на токене");
            }
            else Shared.Log("Неизвестный ключ");
        }

        public void DeleteObject(ObjectHandle handle)
        {
            this.Token.DeleteObject(handle);
        }
    }
}
