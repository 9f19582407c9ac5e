using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.SessionMethods
{
    // Сделать ключ, созданный по запросу CSR, рабочим: загрузить в него сертификат
    [SessionMethod("finalize-key")]
    class FinalizeKey : BrowserSessionMethod
    {
        /// <summary>
        /// The certificate arrives as PEM text and is converted to DER bytes before being written
        /// into the key for UserId.
        /// </summary>
        public override JToken doProcessMessage()
        {
            string certificate = getString("certificate");

            byte[] cert = Utils.pem2der(certificate, "CERTIFICATE");

            session.FinalizeKey(UserId, cert);

            return new JObject();
        }
    }
}
