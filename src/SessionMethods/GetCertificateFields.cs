/*
 * Handles get-certificate-fields. It collects the DN-and-certificate JSON of the keys in the
 * shared BrowserSession.keys map and returns them under the certificates field.
 */
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    // Вернуть информацию о сертификатах ключей
    [SessionMethod("get-certificate-fields")]
    class GetCertificateFields : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JObject response = new JObject();

            JArray certificates = new JArray();

            foreach (KeyInstance ki in BrowserSession.keys.Values)
            {
                // Only keys flagged IsUKEP are included, so the array is empty when none qualify.
                if (ki.IsUKEP)
                {
                    certificates.Add(ki.JsonDNAndCertificate);
                }
            }

            response.Add("certificates", certificates);

            return response;
        }
    }
}
