/*
 * A sensor device subclass whose constructor, after the base constructor runs, sets the inherited
 * sensorID to its own static ID of -1. ToString returns a fixed label.
 */
namespace RalreLia.AE.Biometrics
{
	/// <summary>
	/// SagemSensorDevice represents sensor device that corresponds to Sagem MSO 1300. The class defines
	/// specific sensor ID for more concreate sensor device.
	/// </summary>
	public class SagemSensorDevice : SensorDevice
	{
		public SagemSensorDevice() : base()
		{
			sensorID = SAGEM_SENSOR_ID;
		}

		public override string ToString() 
		{
			return "Sagem MSO 1350";
		}

		public static int SAGEM_SENSOR_ID = -1;
	}
}
