namespace RalreLia.AE.Biometrics
{
	/// <summary>
	/// A captured fingerprint image: 8-bit grey pixels, row by row.
	/// </summary>
	public class FTP_Image
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public byte[] Image { get; set; }
	}
}
