/*
 * Creates a key request in one call. It builds the display name, parses the CSR data and resolves
 * the crypto provider alias. It then creates a password context, arms it for three minutes and
 * creates the request with it, removing the context afterwards even when creation throws.
 */
using System;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("create-csr")]
    class CreateCSR : BrowserSessionMethod
    {
        /// <summary>
        /// Обработать запрос на начало создания ключа
        ///
        /// </summary>
        /// <returns></returns>
        public override JToken doProcessMessage()
        {
            string userName = getString("GARDELIX_USER_NAME", false);
            if (userName == null)
            {
                string lName = getString("GARDELIX_USER_LNAME");
                string fName = getString("GARDELIX_USER_FNAME");
                string mName = getString("GARDELIX_USER_MNAME");

                // Example: lName " A", fName "B", mName "" give "A B " before the outer Trim and
                // "A B" after it.
                userName = (lName.Trim() + " " + fName.Trim() + " " + mName.Trim()).Trim();
            }

            string strCsrData = getString("GARDELIX_CSR_DATA");
            CsrData csrData = CsrData.FromString(strCsrData);

            string cryptoProv = getString("cryptoProvider");

            CryptoProviderType cryptoProvType;
            // On a missing alias, TryGetValue sets cryptoProvType to the enum's default value, and
            // that value is what the next check compares with Unknown.
            CryptoRegistry.Aliases.TryGetValue(cryptoProv, out cryptoProvType);

            if (cryptoProvType == CryptoProviderType.Unknown)
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UNKNOWN_CRYPTOPROVIDER), "UNKNOWN_CRYPTO_PROVIDER");

            string contextId = this.session.NewPasswordContext(UserId, userName, csrData, cryptoProvType);
            PasswordContext passwdContext = this.session.GetPasswordContext(contextId);
            this.session.CreateCSRAskPassword(passwdContext, DateTime.Now.AddMinutes(3));

            try
            {
                return this.session.CreateCSRWithPassword(passwdContext, false);
            }
            finally
            {
                this.session.RemovePasswordContext(passwdContext);
            }
        }
    }
}
