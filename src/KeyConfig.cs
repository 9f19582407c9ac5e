/*
 * Holds the user and key-location settings for one signing key, taken either from an INI
 * configuration file or from an X.509 certificate. The file constructor reads each key setting
 * from the key section, falls back to the request section for any empty value, and sets FromFile.
 * The certificate constructor builds a display name from the parsed certificate, uses the
 * thumbprint as serial and id, keeps the parser and sets IsUKEP. The parameterless constructor
 * leaves every property at its default.
 */
using System;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders;

using GARDELIX.CryptoProviders.CryptoPro;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;

namespace GARDELIX
{
    public class KeyConfig
    {

        public string UserId { get; set; }
        public string LegacyUserId { get; set; }
        public string UserName { get; set; }

        public string KeyId { get; set; }

        public string KeyCryptoProviderType { get; set; }
        public string KeyLocation { get; set; }
        public string KeySerial { get; set; }
        public string KeySlot { get; set; }

        public bool IsUKEP { get; }
        public String ConfigFileName { get; }

        public Boolean Finalized { get; set; }
        public CertificateParser Parser { get; }
        public bool FromFile { get; }

        public KeyConfig(string FileName)
        {
            ConfigFileName = FileName;
            IniFile config = new IniFile(ConfigFileName);

            UserId = GetParam(config, "info", "user_id");
            UserName = GetParam(config, "info", "user_name");
            // The four-argument GetParam reads the key section first and reads request only when
            // key gives an empty string. User id and name come from the info section alone.
            KeyId = GetParam(config, "key", "request", "id");
            KeyCryptoProviderType = GetParam(config, "key", "request", "type");
            KeyLocation = GetParam(config, "key", "request", "location");
            KeySerial = GetParam(config, "key", "request", "serial");
            KeySlot = GetParam(config, "key", "request", "slot");
            IsUKEP = false;
            Parser = null;
            FromFile = true;
        }

        public override string ToString ()
        {
            return String.Format ("KeyConfig: fromFile={0}, UserId={1}", FromFile, UserId);
        }

        public KeyConfig (X509Certificate2 certificate)
        {
            ConfigFileName = null;

            UserId = "";
            CertificateParser parser = new CertificateParser (certificate);
            String name = "";
            if (parser.CommonName != null && parser.CommonName.Length > 0)
                name = parser.CommonName;
            // FIO comes first, with the common name in parentheses: common name "Sales" and FIO "A
            // B" give "A B (Sales)". When only one of them is set, that one is used; when neither
            // is set, the name stays empty.
            if (parser.FIO != null && parser.FIO.Length > 0)
            {
                if (name.Length > 0)
                    name = parser.FIO + " (" + name + ")";
                else
                    name = parser.FIO;
            }
            UserName = name;
            Parser = parser;
            KeySerial = certificate.Thumbprint;
            // KeySerial keeps the thumbprint as the certificate reports it, while KeyId is its
            // upper-cased form.
            KeyId = certificate.Thumbprint.ToUpper ();
            IsUKEP = true;
        }

        public KeyConfig()
        {

        }

        private string GetParam(IniFile ini, string section, string key) => ini.IniReadValue(section, key);

        private string GetParam(IniFile ini, string section, string fallbackSection, string key)
        {
            string s = ini.IniReadValue(section, key);
            return s.Length == 0 ? ini.IniReadValue(fallbackSection, key) : s;
        }
    }
}
