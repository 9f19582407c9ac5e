/*
 * Keeps a catalogue of crypto containers in the current user's registry, with one subkey per
 * container Id under a Containers key, and loads it into CryptoContainer objects. EnumerateAll
 * reads every subkey and drops entries whose provider type is unknown. It deletes entries of
 * hardware providers, then adds certificates from the UKEP provider that carry a SNILS and are not
 * already listed. Instance methods write either the container's own fields (Persist,
 * PersistConfig, UpdateFromMetadata) or named binary values (PersistBytes, ReadBytes, ItemExists,
 * RemoveItem) into the subkey named by Id. Id is therefore the link between an object and its
 * registry entry.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using GARDELIX.Data;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.CryptoProviders
{
    public class CryptoContainer
    {
        public string Id { get; private set; }
        public CryptoProviderType Type { get; private set; }
        public string Serial { get; set; }
        public int Slot { get; private set; }
        public string Location { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Organization { get; set; }
        public string KeyId { get; private set; }
        public string RequestId { get; private set; }

        byte[] bRequest;
        /// <summary>
        /// Setting Request also recomputes RequestId as Utils.Fingerprint of the bytes, or null for
        /// null, so any RequestId assigned before it is replaced.
        /// </summary>
        public byte[] Request {
            get => bRequest;
            set {
                bRequest = value;
                this.RequestId = value == null ? null : Utils.Fingerprint(value);
            }
        }

        byte[] bCertificate;
        /// <summary>
        /// Setting Certificate also recomputes KeyId as Utils.Fingerprint of the bytes, or null for
        /// null, so any KeyId assigned before it is replaced.
        /// </summary>
        public byte[] Certificate {
            get => bCertificate;
            set {
                bCertificate = value;
                this.KeyId = value == null ? null : Utils.Fingerprint(value);
            }
        }

        /// <summary>
        /// Used by EnumerateAll, whose object initializers restore Id and the private-set fields
        /// from stored values instead of generating a new Id.
        /// </summary>
        private CryptoContainer() {
        }

        /// <summary>
        /// Creates a fresh container with a new GUID string as Id, which becomes its registry
        /// subkey name once Persist or another writing method runs; Location, the user fields and
        /// both byte arrays start as null.
        /// </summary>
        public CryptoContainer(CryptoProviderType type, string serial, int slot) {
            this.Id = Guid.NewGuid().ToString();
            this.Type = type;
            this.Serial = serial;
            this.Slot = slot;
        }

        /// <summary>
        /// Returns software containers from the registry followed by UKEP certificates; hardware
        /// entries are not returned. A failure during the UKEP search is logged, and the list
        /// collected up to that point is still returned.
        /// </summary>
        public static List<CryptoContainer> EnumerateAll() {
            Shared.Log("Поиск наших криптоконтейнеров");
            var containers = new List<CryptoContainer>();
            var hardwareContainers = new List<CryptoContainer>();

            // ищем контейнеры
            var regPathContainers = @"Software\GARDELIX\Containers";
            // Picking the view from the OS bitness rather than the process bitness makes 32-bit
            // and 64-bit builds of this code open the same view.
            using(var rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
                // CreateSubKey rather than OpenSubKey makes the Containers key exist on first run,
                // so GetSubKeyNames returns an empty array instead of being called on a null key.
                using(var containersKey = rk.CreateSubKey(regPathContainers)) {
                    var ids = containersKey.GetSubKeyNames();
                    foreach(var id in ids) {
                        // An entry is skipped when CryptoProviderType is missing, does not parse
                        // as a CryptoProviderType name (case ignored), or names a type absent from
                        // CryptoRegistry.CryptoProviders.
                        using(var containerKey = containersKey.OpenSubKey(id)) {
                            //если неправильный формат реестра или тип
                            if(!(Enum.TryParse(((string)containerKey.GetValue("CryptoProviderType")), true, out CryptoProviderType cryptoProviderType) && CryptoRegistry.CryptoProviders.ContainsKey(cryptoProviderType))) continue;

                            // Initializer assignments run in the order written, so the Certificate
                            // and Request setters overwrite the KeyId and RequestId just read.
                            // Both end up as fingerprints of the stored bytes, or null when those
                            // bytes are absent.
                            var container = new CryptoContainer() {
                                Id = id,
                                Type = cryptoProviderType,
                                Serial = (string)containerKey.GetValue("Serial"),
                                Slot = (int)containerKey.GetValue("Slot"),
                                UserId = (string)containerKey.GetValue("UserId"),
                                UserName = (string)containerKey.GetValue("UserName"),
                                Organization = (string)containerKey.GetValue("Organization"),
                                KeyId = (string)containerKey.GetValue("KeyId"),
                                Location = (string)containerKey.GetValue("Location"),
                                RequestId = (string)containerKey.GetValue("RequestId"),
                                Certificate = (byte[])containerKey.GetValue("Certificate"),
                                Request = (byte[])containerKey.GetValue("Request")
                            };
                            // Hardware entries are set aside rather than returned; their subkeys
                            // are deleted through Destroy after the loop, once the keys opened
                            // here are closed.
                            if(CryptoRegistry.CryptoProviders[cryptoProviderType].Hardware) {
                                hardwareContainers.Add(container);
                                continue;
                            }
                            // The parser is built only when a certificate is stored; without one
                            // the null-conditional dates turn into empty text in the log line.
                            var parser = container.Certificate == null ? null : new CertificateParser(container.Certificate);
                            Shared.Log("добавляю наш контейнер " + container.Id + ":" + container.UserName + ":" + container.UserId + ":" + (container.KeyId ?? "null") + ":" + parser?.NotBefore.ToString("yyyyMMdd") + "-" + parser?.NotAfter.ToString("yyyyMMdd"));
                            containers.Add(container);
                        }
                    }
                }
            }
            // удаляем записи о переделанных (и удалённых) хардовых сертификатах цифровой медицины
            foreach(var container in hardwareContainers) container.Destroy();

            // находим СКЗИ с софтовыми ключами - они уже учтены. Остались УКЭПы!
            if(System.IO.File.Exists(System.IO.Path.Combine(Environment.CurrentDirectory, "no-ukep.txt"))) {
                // A no-ukep.txt file in the current working directory switches the UKEP search off
                // entirely.
                Shared.Log("Вижу файл no-ukep.txt, не ищу УКЭПы");
            }
            else {
                Shared.Log("Ищу УКЭПы...");
                try {
                    // Any exception from creating the provider, enumerating its certificates or
                    // parsing one lands in the catch below, and containers added before it are
                    // kept.
                    var ukep = new CryptoProviders.UKEP.UKEP();
                    var ukepCerts = ukep.EnumerateCertificates();
                    foreach(var ukepCert in ukepCerts) {
                        var parser = new CertificateParser(ukepCert.Value);
                        var bAlreadyAdded = false;
                        // Matching compares each collected KeyId with the parser's fingerprint,
                        // over registry containers and UKEP entries already added in this loop.
                        foreach(var known in containers) {
                            //ИСТИНА, если контейнер уже есть в нашем списке, например ключ снабжён
                            //одним сертификатом дважды - в контейнере Crypto-PROv5 и в хранилище сертификатов
                            if(known.KeyId == parser.Fingerprint) { bAlreadyAdded = true; break; }
                        }
                        if(bAlreadyAdded) continue;
                        if(!parser.Valid) continue; //ИСТИНА, если просрочен
                        // Certificates without a SNILS are left out.
                        if(parser.Snils == null) continue; //универсально-СНИЛСовые

                        // A non-null InnUl marks a legal entity: UserName takes parser.FIO and
                        // Organization the organisation name. Otherwise UserName is the CommonName
                        // and Organization stays null.
                        var legalEntity = parser.InnUl != null;
                        // Id and UserId are "U" plus the fingerprint, so fingerprint AB12 gives
                        // "UAB12". KeyId is then replaced by Utils.Fingerprint of RawData through
                        // the Certificate setter.
                        var container = new CryptoContainer() {
                            Id = "U" + parser.Fingerprint,
                            Type = CryptoProviderType.UKEP,
                            Serial = null, //Универсал
                            Slot = 0,
                            UserId = "U" + parser.Fingerprint,
                            UserName = legalEntity ? parser.FIO : parser.CommonName,
                            Organization = legalEntity ? parser.Organization : null, //для юрлица ставим название организации,
                            KeyId = parser.Fingerprint,
                            Location = null,
                            RequestId = null,
                            Certificate = ukepCert.Value.RawData,
                            Request = null
                        };
                        Shared.Log(container.Id);
                        containers.Add(container);
                    }
                }
                catch(Exception ex) {
                    // UKEP failures are logged and not rethrown.
                    Shared.Log(ex);
                }
            }

            return containers;
        }

        /// <summary>
        /// Keys the result of EnumerateAll by Id; Dictionary.Add throws ArgumentException if two
        /// containers share an Id.
        /// </summary>
        public static Dictionary<string, CryptoContainer> EnumerateAllDict() {
            var containers = new Dictionary<string, CryptoContainer>();
            foreach(var container in CryptoContainer.EnumerateAll()) containers.Add(container.Id, container);
            return containers;
        }

        /// <summary>
        /// Stores the bytes as a binary value under the container's subkey, creating the subkey if
        /// needed and overwriting a value of the same name.
        /// </summary>
        public void PersistBytes(string itemName, byte[] bytes) {
            var regPath = @"Software\GARDELIX\Containers\" + this.Id;
            using(var rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
                using(var key = rk.CreateSubKey(regPath)) {
                    key.SetValue(itemName, bytes);
                }
            }
        }

        /// <summary>
        /// Returns null when either the container subkey or the named value is absent; unlike
        /// PersistBytes it creates nothing.
        /// </summary>
        public byte[] ReadBytes(string itemName) {
            var regPath = @"Software\GARDELIX\Containers\" + this.Id;
            using(var rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
                using(var key = rk.OpenSubKey(regPath)) {
                    return key == null ? null : (byte[])key.GetValue(itemName);
                }
            }
        }

        /// <summary>
        /// Looks only at value names of the container subkey. Array.IndexOf compares strings
        /// ordinally, so the match is case-sensitive. A missing subkey gives false.
        /// </summary>
        public bool ItemExists(string itemName) {
            var regPath = @"Software\GARDELIX\Containers\" + this.Id;
            using(var rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
                using(var key = rk.OpenSubKey(regPath, true)) {
                    return key != null && Array.IndexOf(key.GetValueNames(), itemName)>-1;
                }
            }
        }

        /// <summary>
        /// With throwOnMissingValue false, removing an absent value does nothing; a missing subkey
        /// is skipped as well.
        /// </summary>
        public void RemoveItem(string itemName) {
            var regPath = @"Software\GARDELIX\Containers\" + this.Id;
            using(var rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
                using(var key = rk.OpenSubKey(regPath, true)) {
                    if(key != null) key.DeleteValue(itemName, false);
                }
            }
        }

        /// <summary>
        /// Deletes the container's subkey together with its values. Any exception, such as for a
        /// missing subkey or one that still has child subkeys, is swallowed.
        /// </summary>
        public void Destroy() {
            var regPath = @"Software\GARDELIX\Containers\" + this.Id;
            using(var rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
                try {
                    rk.DeleteSubKey(regPath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the container's fields to its subkey; a negative Slot is refused with a log entry
        /// and nothing is written.
        /// </summary>
        public void Persist() {
            if(this.Slot < 0) {
                Shared.Log("Попытка сохранить fakeContext");
                return;
            }
            if(CryptoRegistry.CryptoProviders[this.Type].Hardware) return; //аппаратные сэтапные контейнеры сохранять не нужно

            var regPath = @"Software\GARDELIX\Containers\" + this.Id;
            using(var rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
                using(var key = rk.CreateSubKey(regPath)) {
                    if(key != null) {
                        key.SetValue("Serial", this.Serial);
                        key.SetValue("Slot", this.Slot);
                        key.SetValue("UserId", this.UserId);
                        key.SetValue("UserName", this.UserName);
                        key.SetValue("CryptoProviderType", this.Type);
                        // Optional fields that are null have their value deleted rather than left,
                        // so a value from an earlier save cannot outlive the field; the false flag
                        // ignores values that are already missing.
                        if(Organization != null) key.SetValue("Organization", this.Organization); else key.DeleteValue("Organization", false);
                        if(this.KeyId != null) key.SetValue("KeyId", this.KeyId); else key.DeleteValue("KeyId", false);
                        if(this.Location != null) key.SetValue("Location", this.Location); else key.DeleteValue("Location", false);
                        if(this.RequestId != null) key.SetValue("RequestId", this.RequestId); else key.DeleteValue("RequestId", false);
                        if(this.Request != null) key.SetValue("Request", this.Request); else key.DeleteValue("Request", false);
                        if(this.Certificate != null) key.SetValue("Certificate", this.Certificate); else key.DeleteValue("Certificate", false);
                    }
                }
            }
        }

        /// <summary>
        /// Like Persist, but UserId, UserName, KeyId and the provider type come from config.
        /// Organization, Request and RequestId are neither written nor removed. There is no Slot or
        /// hardware check, so it writes for any container.
        /// </summary>
        public void PersistConfig(KeyConfig config) {
            var regPath = @"Software\GARDELIX\Containers\" + this.Id;
            using(var rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
                using(var key = rk.CreateSubKey(regPath)) {
                    if(key != null) {
                        key.SetValue("Serial", this.Serial);
                        key.SetValue("Slot", this.Slot);
                        key.SetValue("UserId", config.UserId); //используем конфиг вместо своих данных
                        key.SetValue("UserName", config.UserName);
                        key.SetValue("KeyId", config.KeyId);
                        key.SetValue("CryptoProviderType", config.KeyCryptoProviderType);
                        if(config.KeyLocation != null) key.SetValue("Location", config.KeyLocation);
                        else key.DeleteValue("Location", false);
                        if(this.Certificate != null) key.SetValue("Certificate", this.Certificate);
                        else key.DeleteValue("Certificate", false);
                    }
                }
            }
        }

        /// <summary>
        /// Copies metadata into the fields and saves through Persist, so Persist's slot and
        /// hardware rules apply. The Request and Certificate setters run after KeyId and RequestId
        /// are assigned, and they replace both with fingerprints of the decoded bytes.
        /// </summary>
        public void UpdateFromMetadata(KeyMetadata metadata, string strUserId) {
            KeyId = metadata.KeyId;
            RequestId = metadata.Request;
            Request = Utils.Base64Decode(metadata.Request);
            Certificate = Utils.Base64Decode(metadata.Certificate);
            UserId = strUserId;
            UserName = metadata.UserName;
            Persist();
        }

        /// <summary>
        /// One-line form for logs; identifiers and the base64 of both byte arrays are shortened
        /// with Utils.TruncateString.
        /// </summary>
        public override string ToString() {
            return
                String.Format("[id={0}, tp={1}, sr={2}, sl={3}, ", Id, Type, Serial, Slot) +
                "loc=" + Location +
                ", uid=" + UserId +
                ", u=" + UserName +
                ", o=" + Organization +
                ", kid=" + Utils.TruncateString(KeyId, 4, 4) +
                ", rid=" + Utils.TruncateString(RequestId, 4, 4) +
                ", r=" + Utils.TruncateString((Request != null ? Convert.ToBase64String(Request) : null), 4, 4) +
                ", c=" + Utils.TruncateString((Certificate != null ? Convert.ToBase64String(Certificate) : null), 4, 4) + "]";
        }
    }
}
