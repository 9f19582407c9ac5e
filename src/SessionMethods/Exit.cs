/*
 * Handles exit by returning the plain string "exit" as its result instead of an object.
 */
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    // Запрос на прерывание сеанса
    [SessionMethod("exit")]
    class Exit : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            return "exit";
        }
    }
}
