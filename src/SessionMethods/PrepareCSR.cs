/*
 * Handles prepare-csr. It gathers the user name, the parsed CSR data and the chosen crypto
 * provider, then stores them with UserId in a new password context. Only the context id is
 * returned; no password is asked at this step.
 */
using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using System;
using static GARDELIX.SessionMethods.SessionMethods_loc;

namespace GARDELIX.SessionMethods
{
    // Создать контекст пароля для создания CSR
    [SessionMethod("prepare-csr")]
    class PrepareCSR : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            // Without GARDELIX_USER_NAME the name is built from last, first and middle names; for
            // example " Ivanov ", "Ivan" and "" give "Ivanov Ivan".
            string userName = getString("GARDELIX_USER_NAME", false);
            if (userName == null)
            {
                var userLName = getString("GARDELIX_USER_LNAME");
                var userFName = getString("GARDELIX_USER_FNAME");
                var userMName = getString("GARDELIX_USER_MNAME");

                userName = (userLName.Trim() + " " + userFName.Trim() + " " + userMName.Trim()).Trim();
            }

            string csrDataString = getString("GARDELIX_CSR_DATA");
            // CsrData.FromString parses the GARDELIX_CSR_DATA text, and the context keeps the
            // parsed object.
            CsrData csrData = CsrData.FromString(csrDataString);

            string cryptoProviderString = getString("cryptoProvider");
            CryptoProviderType cryptoProviderType;
            // When the alias is absent, TryGetValue sets cryptoProviderType to the enum's default
            // value. The request is rejected only when the resulting type is Unknown.
            CryptoRegistry.Aliases.TryGetValue(cryptoProviderString, out cryptoProviderType);
            if (cryptoProviderType == CryptoProviderType.Unknown)
                throw new GARDELIXException(LS(I.ERR_UNKNOWN_CRYPTOPROVIDER), "UNKNOWN_CRYPTO_PROVIDER");

            // The returned CONTEXT_ID is what later password and CSR calls use to find this
            // context.
            return new JObject
            {
                {
                    "CONTEXT_ID", session.NewPasswordContext(UserId, userName, csrData, cryptoProviderType)
                }
            };
        }
    }
}
