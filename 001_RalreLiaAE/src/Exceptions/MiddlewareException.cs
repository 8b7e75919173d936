using System;

namespace RalreLia.AE.Exceptions
{
	/// <summary>
	/// Raised for a failure of the card middleware; Code holds the middleware's negative error
	/// code, or zero when the failure has none.
	/// </summary>
	public class MiddlewareException : Exception
	{
		private int code;

		public int Code
		{
			get { return code; }
		}

		public MiddlewareException(string message) : base(message)
		{
		}

		public MiddlewareException(int code) : base("Middleware error code: " + code)
		{
			this.code = code;
		}

		public MiddlewareException(Exception innerException) : base(innerException.Message, innerException)
		{
		}
	}
}
