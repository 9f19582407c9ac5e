/*
 * Handles get-providers by listing each entry of CryptoRegistry.CryptoProviders as an object with
 * its type name and hardware flag, wrapped under GARDELIX_CRYPTO_PROVIDERS.
 */
using Newtonsoft.Json.Linq;
using GARDELIX.Data;
using System.Collections.Generic;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.SessionMethods
{
    // Вернуть информацию об известных криптопровайдерах
    [SessionMethod("get-providers")]
    class GetCryptoProviders : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JArray providers = new JArray();
            foreach (
                KeyValuePair<CryptoProviderType, CryptoProviderInfo> provider in CryptoRegistry.CryptoProviders
            )
            {
                // Enum.GetName turns the dictionary key into its enum member name. It returns null
                // for a value that has no named member.
                providers.Add(
                    new JObject
                    {
                        { "PROVIDER_NAME", System.Enum.GetName(typeof(CryptoProviderType), provider.Key) }, // Название провайдера
                        { "IS_HARDWARE", provider.Value.Hardware } // Признак аппаратного
                    }
                );
            }
            return new JObject {
                { "GARDELIX_CRYPTO_PROVIDERS", providers }
            };
        }
    }
}
