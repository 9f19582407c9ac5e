/*
 * Decodes the base64 "DATA" parameter, passes the bytes to Integrate1C.Write1CFile for the current
 * UserId and returns an empty object. Invalid base64 throws FormatException.
 */
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using System.Windows.Forms;

namespace GARDELIX.SessionMethods
{
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;

	[SessionMethod("write-1c-file")]
    class Write1CFile:BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
			string dataString =  getString("DATA", true);
			Integrate1C.Write1CFile(UserId,System.Convert.FromBase64String (dataString));
			return new JObject ();
		}
	}
}
