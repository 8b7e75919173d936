/*
 * Middleware exception carrying only a message; its Code stays zero.
 */
namespace RalreLia.AE.Exceptions
{
	public class SecureMessagingException : MiddlewareException
	{
		public SecureMessagingException(string message) : base(message)
		{
		}
	}
}
