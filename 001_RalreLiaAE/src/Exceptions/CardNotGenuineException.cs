/*
 * Middleware exception that ErrorCodes returns for the not-genuine and ciphered-PIN codes.
 */
namespace RalreLia.AE.Exceptions
{
	public class CardNotGenuineException : MiddlewareException
	{
		public CardNotGenuineException(int code) : base(code)
		{
		}
	}
}
