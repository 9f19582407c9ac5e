/*
 * Routes each request to a handler by method name. The constructor scans the executing assembly
 * for types marked with SessionMethod, creates one instance of each and files it under that name.
 * doProcessMessage passes the current session and message to the matching instance and returns its
 * result, or throws an unsupported-method error.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using static GARDELIX.SessionMethods.SessionMethods_loc;

namespace GARDELIX.SessionMethods
{
    class MethodProcessor : BrowserSessionMethod
    {
        private Dictionary<string, BrowserSessionMethod> methods;

        public MethodProcessor()
        {
            methods = new Dictionary<string, BrowserSessionMethod>();
            Type[] types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (Type type in types)
            {
                object attribute = Attribute.GetCustomAttribute(type, typeof(SessionMethod));
                if (attribute is SessionMethod sessionMethod)
                {
                    BrowserSessionMethod handler = Activator.CreateInstance(type) as BrowserSessionMethod;
                    // A repeated method name makes Add throw, so each name must be unique.
                    methods.Add(sessionMethod.MethodName, handler);
                }
            }
        }

        public override JToken doProcessMessage()
        {
            BrowserSessionMethod method;
            if (methods.TryGetValue(methodName, out method))
            {
                method.session = session;
                method.message = message;
                return method.doProcessMessage();
            }
            throw new GARDELIXException(LS(I.ERR_UNSUPP_METHOD));
        }
    }
}
