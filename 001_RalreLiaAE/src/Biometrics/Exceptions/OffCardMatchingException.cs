using System;
using RalreLia.AE.Exceptions;

namespace RalreLia.AE.Biometrics.Exceptions
{
	/// <summary>
	/// Raised when two templates cannot be compared off card.
	/// </summary>
	public class OffCardMatchingException : MiddlewareException
	{
		public OffCardMatchingException(String message) : base(message)
		{
		}
	}
}
