namespace RalreLia.AE.Exceptions
{
	/// <summary>
	/// Error codes of the card middleware. Every code is negative.
	/// </summary>
	public class ErrorCodes
	{
		public const int E_NOT_SUPPORTED_IMPLEMENTATION = -1001;
		public const int E_SWITCH_TO_MIFARE = -1002;
		public const int E_ID_APPLICATION_BLOCKED = -1003;
		public const int E_SM_CARD_NOT_GENUINE = -1004;
		public const int E_ID_APPLICATION_VERIFY_CIPHERED_PIN = -1005;
		public const int E_MOC_SESSION_KEYS = -1006;
		public const int E_MOC_APPLICATION_BLOCKED = -1007;
		public const int E_BIOMETRICS_OFFCARD_MATCHING_FAILED_LOW_SCORE = -1008;

		/// <summary>
		/// Returns the exception that fits the code: the blocked and not-genuine codes get their
		/// own types, every other code a plain MiddlewareException.
		/// </summary>
		public static MiddlewareException GetMiddlewareException(int code)
		{
			switch (code)
			{
				case E_ID_APPLICATION_BLOCKED:
					return new IDApplicationBlockedException(code);
				case E_SM_CARD_NOT_GENUINE:
				case E_ID_APPLICATION_VERIFY_CIPHERED_PIN:
					return new CardNotGenuineException(code);
				case E_MOC_APPLICATION_BLOCKED:
					return new MOCApplicationBlockedException(code);
				default:
					return new MiddlewareException(code);
			}
		}
	}
}
