namespace RalreLia.AE.Containers
{
	/// <summary>
	/// File access condition of a container data file: the PIN (by number) and the secure channel
	/// key (by key file ID and number) that a read or an update must present.
	/// </summary>
	public class FAC
	{
		public byte PinNumber { get; set; }
		public byte KeyFileID { get; set; }
		public byte KeyNumber { get; set; }

		public FAC(byte pinNumber, byte keyFileID, byte keyNumber)
		{
			PinNumber = pinNumber;
			KeyFileID = keyFileID;
			KeyNumber = keyNumber;
		}
	}
}
