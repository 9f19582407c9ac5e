/*
 * Stores server-pushed CRLs under the CA registry key, each with a SHA-1 hash that UpdateCAs later
 * compares with the server's .crl.sha1 values. It first runs the same parse, signature and token
 * checks as UpdateCAs, and failures become ERR_UPDATING_CRLS. "CRLs" holds base64 CRLs, and
 * "CRLs_zip" holds base64 zip archives whose first entry is the CRL. Each name N is written as
 * N.crl and N.crl.sha1, and each zip is also saved as N.zip in the current directory.
 */
using GARDELIX.CryptoProviders.Common;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("update-crl")]
    class UpdateCRLs : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string base64SignData = getString("signedData", true);
            string signature = getString("signature", true);

            JObject data;
            string token;
            try
            {
                data = JsonConvert.DeserializeObject(base64SignData) as JObject;
                if (!Shared.CheckSignature(signature, base64SignData))
                    throw new System.Exception(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INVALID_SIGNATURE1));
                token = ((JValue)data["token"]).Value<string>();
                if (session.sessionToken != token)
                    throw new System.Exception(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INVALID_TOKEN));
            }
            catch
            {
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UPDATING_CRLS));
            }

            JToken CRLs, CRLs_zip;
            try
            {
                // An exception while reading either array is reported as ERR_UPDATING_CRLS.
                CRLs = data["CRLs"].Value<JToken>();
                CRLs_zip = data["CRLs_zip"].Value<JToken>();
            }
            catch
            {
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UPDATING_CRLS));
            }
            var registryKey = Utils.GetCARegistryKey();
            // One SHA1Managed instance serves both loops.
            var sha1 = new SHA1Managed();
            foreach (var crlJToken in CRLs)
            {
                if (!(crlJToken is JObject))
                    throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UPDATING_CRLS));
                var crlProperty = (crlJToken as JObject).Properties().First();
                var caCRL = System.Convert.FromBase64String(crlProperty.Value.ToString());
                if (caCRL.Length > 0)
                {
                    registryKey.SetValue(crlProperty.Name + ".crl", caCRL);
                    // The stored bytes are read as ASCII PEM text and passed to Utils.pem2der with
                    // the "X509 CRL" label. The hash is taken of its result, not of the stored
                    // bytes.
                    var der = Utils.pem2der(System.Text.Encoding.ASCII.GetString(caCRL),"X509 CRL");
                    var hash = sha1.ComputeHash(der);
                    registryKey.SetValue(crlProperty.Name + ".crl.sha1", Utils.ByteArrayToString(hash));
                }
            }
            foreach (var crlJToken in CRLs_zip)
            {
                // A non-object element here raises ERR_INVALID_FORMAT rather than
                // ERR_UPDATING_CRLS.
                if (!(crlJToken is JObject))
                    throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INVALID_FORMAT));
                var crlProperty = (crlJToken as JObject).Properties().First();
                
                var caCRL = System.Convert.FromBase64String(crlProperty.Value.ToString());

                MemoryStream msZippedCRL = new MemoryStream(caCRL);
                var zipPath = GetZipPathInCurrentDirectory(crlProperty.Name);
                if (zipPath == null)
                    throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INVALID_FORMAT));
                // Writing the zip leaves msZippedCRL at its end, so it is rewound for ZipFile.Read.
                using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
                    msZippedCRL.CopyTo(fs);
                msZippedCRL.Position = 0;
                var crlZip = ZipFile.Read(msZippedCRL);
                // Only the first entry is used, and an archive with no entries makes First throw.
                var firstCRLEntry = crlZip.Entries.First();
                int len = (int)firstCRLEntry.UncompressedSize;
                var crl = new byte[len];
                firstCRLEntry.Extract(new MemoryStream(crl));
                // An empty entry stores nothing, though N.zip is already on disk.
                if (len > 0)
                {
                    registryKey.SetValue(crlProperty.Name + ".crl", crl);
                    var der = Utils.pem2der(System.Text.Encoding.ASCII.GetString(crl), "X509 CRL");
                    var hash = sha1.ComputeHash(der);
                    registryKey.SetValue(crlProperty.Name + ".crl.sha1", Utils.ByteArrayToString(hash));
                }
            }
            return new JObject();
        }

        /// <summary>
        /// Returns the full path of name + ".zip" in the current directory, or null if it resolves
        /// elsewhere. With C:\app as current directory, "ca1" gives C:\app\ca1.zip, while "..\ca1"
        /// resolves to C:\ca1.zip and gives null. The trailing separator stops C:\app2\x.zip from
        /// passing as inside C:\app.
        /// </summary>
        private static string GetZipPathInCurrentDirectory(string name)
        {
            var baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, name + ".zip"));
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }
    }
}
