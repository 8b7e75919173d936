namespace RalreLia.AE.Biometrics
{
	/// <summary>
	/// Base of the fingerprint sensor devices; each subclass sets its own sensor ID.
	/// </summary>
	public class SensorDevice
	{
		protected int sensorID;

		public int SensorID
		{
			get { return sensorID; }
		}
	}
}
