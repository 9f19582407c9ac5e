/*
 * Handles delete-key: the session deletes the key for UserId. Any exception is logged and replaced
 * by a localized error that names the UserId and carries the code DELETE_FAILED.
 */
using Newtonsoft.Json.Linq;
using System;
using static GARDELIX.SessionMethods.SessionMethods_loc;

namespace GARDELIX.SessionMethods
{
    // Удалить ключ: либо из контейнера, либо только контейнер
    [SessionMethod("delete-key")]
    public class DeleteKey : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            try
            {
                session.DeleteKey(UserId, containerOnly);
            }
            catch (Exception e)
            {
                Shared.Log(e);

                throw new GARDELIXException(
                    string.Format(LS(I.ERR_FAILED_TO_DELETE_KEY), UserId),
                    "DELETE_FAILED"
                );
            }
            // An empty object means the deletion succeeded.
            return new JObject();
        }
    }
}
