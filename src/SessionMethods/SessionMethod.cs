/*
 * Attribute that names the request method a handler class serves; MethodProcessor finds handlers
 * by this name.
 */
using System;

namespace GARDELIX.SessionMethods
{
    internal class SessionMethod : Attribute
    {
        private readonly string methodName;

        public SessionMethod(string methodName)
        {
            this.methodName = methodName;
        }

        public string MethodName { get => methodName; }
    }
}
