/*
 * Handles select-provider. The session shows a provider choice for UserId using the
 * GARDELIX_CRYPTO_PROVIDERS array, and the chosen type is sent back as its alias.
 */
using Newtonsoft.Json.Linq;
using GARDELIX;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using System.Linq;
using System.Windows.Forms;
using GARDELIX.Forms;

namespace GARDELIX.SessionMethods
{
    // Отобразить окно выбора провайдера
    [SessionMethod("select-provider")]
    public class SelectProvider : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var prov = getArray("GARDELIX_CRYPTO_PROVIDERS");
            CryptoProviderType cryptoProviderType = session.SelectCryptoProvider(UserId, prov);
            JObject response = new JObject();
            // The first alias mapped to the chosen type is used. If none maps to it,
            // FirstOrDefault yields a default pair and cryptoProvider is null.
            string alias = CryptoRegistry.Aliases.FirstOrDefault(pair => pair.Value == cryptoProviderType).Key;
            response.Add("cryptoProvider", alias);
            return response;
        }
    }
}
