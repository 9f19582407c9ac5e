/*
 * Exception with a user-facing message and an optional code, null when omitted.
 */
using System;

namespace GARDELIX
{
	class GARDELIXException : Exception
	{
		public string Code { get; }

		public GARDELIXException(string message, string code = null) : base(message)
		{
			Code = code;
		}
	}
}
