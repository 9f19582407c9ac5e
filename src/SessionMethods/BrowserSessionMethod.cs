using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Base of one browser request handler. processMessage wraps every result or exception into the
    /// reply envelope.
    /// </summary>
    public abstract class BrowserSessionMethod
    {
        protected internal BrowserSession session;
        protected internal JObject message;
        protected string methodName;

        /// <summary>
        /// Указывает на то, что съедать исключения из ошибочных вызывов не надо.
        /// Надо заворачивать их в JSON и посылать клиенту.
        /// </summary>
        /// <returns>Объект который будет послан клиенту.</returns>
        public abstract JToken doProcessMessage();

        protected string hostUri
        {
            get => this.session.hostUri;
        }

        /// <summary>
        /// Убеждается, что message содержит строковый параметр paramName, и возвращает значение этого параметра.
        /// Если параметра нет, то вернет null
        /// Если параметр есть, но элементы не строки, то бросит GARDELIXException
        /// 
        /// </summary>
        /// <param name="paramName"></param>
        /// <returns></returns>
        /// <exception cref="GARDELIXException">Генерирует исключение, если параметр неверного типа</exception>
        protected List<string> getArray(string paramName, bool throwIfAbsent = true)
        {
            // Returns null when the parameter is absent or malformed and throwIfAbsent is false.
            List<string> paramArray = null;

            if (message != null && message.ContainsKey(paramName))
            {
                try
                {
                    JArray array = message.Value<JArray>(paramName);
                    paramArray = new List<string>();
                    foreach (JToken child in array.Children())
                        paramArray.Add(child.Value<string>());
                }
                catch
                {
                    paramArray = null;
                    if (throwIfAbsent) throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INCOMPATIBLE_PARAM_TYPE), paramName));
                }
            }
            // The non-short-circuit & gives the same result as && here, since both sides are plain
            // bools.
            if (paramArray == null & throwIfAbsent)
                throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PARAMETER), paramName));
            return paramArray;
        }

        /// <summary>
        /// Убеждается, что message содержит строковый параметр paramName, и возвращает значение этого параметра.
        /// Генерирует исключение GARDELIXException, если параметра нет.
        /// 
        /// </summary>
        /// <param name="paramName"></param>
        /// <returns></returns>
        /// <exception cref="GARDELIXException">Генерирует исключение, если параметра нет, или параметр неверного типа</exception>
        protected string getString(string paramName, bool throwIfAbsent = true, JObject other = null)
        {
            string paramVal = null;
            JObject msg = other == null? this.message : other;
            if (msg != null && msg.ContainsKey(paramName))
            {
                // A JSON null value also gives null here, and is then treated as absent.
                paramVal = msg[paramName].Value<string>(); //может сгенерировать InvalidCastException
            }
            if (paramVal == null & throwIfAbsent)
                throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PARAMETER), paramName));
            return paramVal;
        }

        /// <summary>
        /// Убеждается, что message содержит булевский параметр paramName, и возвращает значение этого параметра.
        /// Если установлен throwIfAbsent, то генерирует исключение GARDELIXException, если параметра нет.
        /// 
        /// </summary>
        /// <exception cref="GARDELIXException">Генерирует исключение, если параметра нет, или параметр неверного типа</exception>
        /// <param name="paramName"></param>
        /// <returns></returns>
        protected bool getBool(string paramName, bool throwIfAbsent = true, JObject other = null)
        {
            bool paramVal = false;
            JObject msg = other == null ? this.message : other;
            if (msg != null && msg.ContainsKey(paramName))
            {
                paramVal = msg[paramName].Value<bool>(); //может сгенерировать InvalidCastException
            }
            else if (throwIfAbsent)
                throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PARAMETER), paramName));
            return paramVal;
        }

        /// <summary>
        /// Убеждается, что message содержит параметр-объект paramName, и возвращает значение этого параметра.
        /// Если установлен throwIfAbsent, то генерирует исключение GARDELIXException, если параметра нет.
        /// </summary>
        /// <param name="paramName"></param>
        /// <returns></returns>
        /// <exception cref="GARDELIXException">Генерирует исключение, если параметра нет, или параметр неверного типа</exception>
        protected JObject getObject(string paramName, bool throwIfAbsent = true, JObject other = null)
        {
            JObject paramVal = null;
            JObject msg = other == null ? this.message : other;
            if (msg != null && msg.ContainsKey(paramName))
            {
                paramVal = msg[paramName].Value<JObject>();
            }
            else if (throwIfAbsent)
                throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PARAMETER), paramName));
            return paramVal;
        }

        /// <summary>
        /// Убеждается, что message содержит числовой параметр paramName, и возвращает значение этого параметра.
        /// Если установлен throwIfAbsent, то генерирует исключение GARDELIXException, если параметра нет.
        /// </summary>
        /// <param name="paramName"></param>
        /// <returns></returns>
        /// <exception cref="GARDELIXException">Генерирует исключение, если параметра нет, или параметр неверного типа</exception>
        protected int getInt(string paramName, bool throwIfAbsent = true, JObject other = null)
        {
            int paramVal = 0;
            JObject msg = other == null ? this.message : other;
            if (msg != null && msg.ContainsKey(paramName))
            {
                paramVal = msg[paramName].Value<int>(); //может сгенерировать InvalidCastException
            }
            else if (throwIfAbsent)
                throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PARAMETER), paramName));
            return paramVal;
        }

        /// <summary>
        /// Возвращает userId из сообщения, если он есть. Бросает исключение, если нет.
        /// 
        /// </summary>
        protected string UserId { get => this.getString("GARDELIX_USER_ID"); }

        /// <summary>
        /// Возвращает флажок GARDELIX_CONTAINER_ONLY из сообщения, если он есть. Бросает исключение, если нет.
        /// 
        /// </summary>
        protected bool containerOnly { get => this.getBool("GARDELIX_CONTAINER_ONLY"); }

        /// <summary>
        /// Вызывается браузерным процессом. Обрабатывает сообщение polyGARDELIX, посланное расширением.
        /// 
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public JObject processMessage(BrowserSession session, JObject message)
        {
            this.message = message;
            // methodName and requestId are read from the outer message before message is replaced
            // by its data object. The get helpers read this.message, so the order matters.
            string methodName = getString("methodName", false);
            string requestId = getString("requestId", false);
            JObject rv = new JObject();

            List<string> openingMethods = new List<string> { "pre-open-session", "open-session" };

            JToken retVal;
            try
            {
                // Only pre-open-session and open-session may run before the session is open.
                if (! session.isOpen && ! openingMethods.Contains(methodName))
                    throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_OPEN_SESSION), "SESSION_NOT_OPENED");

                this.session = session;
                this.message = (JObject)message["data"];
                this.methodName = methodName;
                retVal = this.doProcessMessage();
            }
            catch (Exception e)
            {
                // GARDELIXException messages go to the client as they are. Any other exception is
                // logged and sent in full with the code INTERNAL_ERROR.
                string strMessage = e is GARDELIXException? e.Message : e.ToString();
                string code = e is GARDELIXException ? ((GARDELIXException)e).Code : "INTERNAL_ERROR";

                if (!(e is GARDELIXException))
                {
                    Shared.Log(e);
                }

                var errorData = new JObject
                {
                    {"message", strMessage },
                    {"code", code }
                };

                retVal = new JObject { { "error",  errorData} };
            }
            rv.Add("sessionId", session.id);
            rv.Add("requestId", requestId);
            rv.Add("methodName", methodName);

            JObject jRetVal;
            // A handler may also return its own object with an error key. It is reported with
            // hasError just like a thrown exception.
            if (retVal is JObject && (jRetVal = (JObject)retVal).ContainsKey("error"))
            {
                rv["hasError"] = true;
                rv["data"] = jRetVal["error"];
                return rv;
            }
            else
            {
                rv.Add("data", retVal);
                return rv;
            }
        }
    }
}
