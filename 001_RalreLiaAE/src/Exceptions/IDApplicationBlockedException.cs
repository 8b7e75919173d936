/*
 * Middleware exception that ErrorCodes returns for the blocked ID application code.
 */
namespace RalreLia.AE.Exceptions
{
	public class IDApplicationBlockedException : MiddlewareException
	{
		public IDApplicationBlockedException(int code) : base(code)
		{
		}
	}
}
