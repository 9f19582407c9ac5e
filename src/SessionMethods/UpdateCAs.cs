/*
 * Rewrites the CA values under the CA registry key from a server-signed list and reports which
 * CRLs need renewing. The JSON text is parsed, its signature is checked and its token must equal
 * the session token; any failure there becomes ERR_UPDATING_CA. Each "CAs" element writes a .pem
 * or .crl value. Afterwards, every registry value whose prefix had no non-empty .pem in this
 * request is deleted.
 */
using GARDELIX.CryptoProviders.Common;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GARDELIX.SessionMethods
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using static SessionMethods_loc;

    [SessionMethod("update-ca")]
    class UpdateCAs : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string base64SignData = getString("signedData", true);
            string signature = getString("signature", true);

            JObject data;
            string token;
            try
            {
                // Parsing comes before the signature check, so malformed JSON or a missing token
                // also ends in ERR_UPDATING_CA.
                data = JsonConvert.DeserializeObject(base64SignData) as JObject;
                if (!Shared.CheckSignature(signature, base64SignData))
                    throw new System.Exception(LS(I.ERR_INVALID_SIGNATURE1));
                token = ((JValue)data["token"]).Value<string>();
                if (session.sessionToken != token)
                    throw new System.Exception(LS(I.ERR_INVALID_TOKEN));
            }
            catch
            {
                throw new GARDELIXException(LS(I.ERR_UPDATING_CA));
            }

            JToken CAs;
            if (!data.TryGetValue("CAs", out CAs))
                throw new GARDELIXException(LS(I.ERR_UPDATING_CA));
            var registryKey = Utils.GetCARegistryKey();
            var caMainKeys = new List<string>();
            var myKeysToRenew = new JArray();
            foreach (var caJToken in CAs)
            {
                if (!(caJToken is JObject))
                {
                    throw new GARDELIXException(LS(I.ERR_UPDATING_CA));
                }
                var properties = ((JObject)caJToken).Properties();
                // Only the first property of each element is read. An empty object throws here,
                // outside the catch.
                var caProperty = properties.ElementAt(0);

                var registryName = caProperty.Name;
                var registryValue = caProperty.Value.ToString();

                // The prefix is the text before the first dot, so "ca1.crl.sha1" gives "ca1". A
                // name with no dot makes Substring throw.
                string caMainKey = registryName.Substring(0, registryName.IndexOf('.'));
                if (registryName.EndsWith(".pem"))
                {
                    var caCert = System.Convert.FromBase64String(registryValue);
                    if (caCert.Length > 0)
                    {
                        registryKey.SetValue(registryName, caCert);
                        // Only these prefixes survive the cleanup loop below.
                        caMainKeys.Add(caMainKey);
                    }
                }
                if (registryName.EndsWith(".crl"))
                {
                    var caCRL = System.Convert.FromBase64String(registryValue);
                    if (caCRL.Length > 0)
                        registryKey.SetValue(registryName, caCRL);
                }
                // A ".crl.sha1" name does not end in ".crl", so it is checked on its own. A
                // missing or different stored hash puts the prefix in the list of keys to renew.
                if (registryName.EndsWith(".crl.sha1"))
                {
                    var registryCRLHash = registryKey.GetValue(registryName) as string;
                    if (registryCRLHash == null || !registryCRLHash.Equals(registryValue))
                        myKeysToRenew.Add(caMainKey);
                }
            }
            // Example: a request with "ca1.pem" and "ca2.crl" keeps the ca1 values. It deletes the
            // ca2.crl it just wrote and every value of other CAs.
            foreach (var registryName in registryKey.GetValueNames())
            {
                var caMainKey = registryName.Substring(0, registryName.IndexOf('.'));
                if (!caMainKeys.Contains(caMainKey))
                {
                    registryKey.DeleteValue(registryName);
                }
            }

            // "keys" lists the prefixes whose stored hash was missing or different, for example
            // ["ca1"].
            return new JObject { { "token", session.sessionToken }, { "keys", myKeysToRenew } };
        }
    }
}
