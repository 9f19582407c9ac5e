/*
 * Handles open-session. It takes token, update_to, url and hash from the parsed signedData, plus
 * two flags from its Base64-encoded JSON config. It then checks the signature over signedData. The
 * session opens only when the signature holds and the token equals the one issued by
 * pre-open-session. Every failure, including its own localized errors, ends as one generic
 * session-parameters error.
 */
using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders.Common;
using static GARDELIX.SessionMethods.SessionMethods_loc;


namespace GARDELIX.SessionMethods
{
    // Открыть сессию (после создания "прессессии"), проверить подпись
    [SessionMethod("open-session")]
    class OpenSession : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            try
            {
                string signedData = getString("signedData");
                string signature = getString("signature");

                // Мы не можем бросить исключения, пока не проверим подпись
                bool signatureVerified;

                JObject signedObj = Newtonsoft.Json.JsonConvert.DeserializeObject(signedData) as JObject;
                string token = getString("token", true, signedObj);
                string update_to = getString("update_to", false, signedObj);
                string url = getString("url", false, signedObj);
                string hash = getString("hash", false, signedObj);
                bool denyRTECP2 = false;
                bool disablePreviewFormView = false;

                // passwordPolicy is read from the message itself, not from signedData, and it is
                // optional.
                JObject passwordPolicyProps = getObject("passwordPolicy", false);

                try
                {
                    // config is optional. A missing, undecodable or malformed value is swallowed
                    // by the empty catch, and denyRTECP2 and disablePreviewForm stay false.
                    JObject config = Newtonsoft.Json.JsonConvert.DeserializeObject(
                        System.Text.Encoding.UTF8.GetString(
                           Utils.Base64Decode(getString("config", false, signedObj))
                    )) as JObject;

                    denyRTECP2 = getBool("denyRTECP2", false, config);
                    disablePreviewFormView = getBool("disablePreviewForm", false, config);
                }
                catch
                {

                }


                try
                {
                    signatureVerified = Shared.CheckSignature(signature, signedData);
                }
                catch (System.Exception e)
                {
                    throw new GARDELIXException(
                        string.Format(LS(I.ERR_INVALID_SIGNATURE), e.Message), null
                    );
                }

                // The null check on token comes first, so Equals is only called on a present
                // token. A verified signature with a different token is still rejected.
                if (!(signatureVerified && token != null) || !token.Equals(session.sessionToken))
                    throw new GARDELIXException(LS(I.ERR_OPEN_SESSION));

                var sessionInitParams = new JObject {
                        { "update_to", update_to }, { "url", url }, { "hash", hash }, { "denyRTECP2", denyRTECP2 }, { "disablePreviewForm", disablePreviewFormView }
                    };
                
                // passwordPolicy is added to the session parameters only when the request supplied
                // it.
                if(passwordPolicyProps != null)
                {
                    sessionInitParams["passwordPolicy"] = passwordPolicyProps;
                }

                session.OpenSession(sessionInitParams);

                return new JObject();
            }
            catch
            {
                // This replaces every error above, including the signature message, so callers
                // only ever see this one.
                throw new GARDELIXException(LS(I.ERR_SESSION_PARAMS));
            }
        }
    }
}
