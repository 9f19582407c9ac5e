/*
 * Gets a 1C path for the current UserId from Integrate1C and returns it as {"PATH": path}. A null
 * result is raised as ERR_USER_REFUSED_1C.
 */
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using System.Windows.Forms;

namespace GARDELIX.SessionMethods
{
    using Newtonsoft.Json.Linq;
    using static SessionMethods_loc;

    [SessionMethod("set-1c-path")]
    class Set1CPath: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var path = Integrate1C.Set1CPath (UserId);
            var resp = new JObject ();
            if (path != null)
                resp.Add ("PATH", path);
            else
                throw new GARDELIXException (LS (I.ERR_USER_REFUSED_1C));

            return resp;
        }
    }
}
