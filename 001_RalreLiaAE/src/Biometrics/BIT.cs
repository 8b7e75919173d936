namespace RalreLia.AE.Biometrics
{
	/// <summary>
	/// Biometric information template: which finger a template on the card belongs to, and the
	/// reference data qualifier that selects that template in an on-card VERIFY.
	/// </summary>
	public class BIT
	{
		public int FingerIndex { get; set; }
		public int ReferenceDataQualifier { get; set; }
	}
}
