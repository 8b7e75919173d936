/*
 * Middleware exception that ErrorCodes returns for the blocked MOC application code.
 */
namespace RalreLia.AE.Exceptions
{
	public class MOCApplicationBlockedException : MiddlewareException
	{
		public MOCApplicationBlockedException(int code) : base(code)
		{
		}
	}
}
