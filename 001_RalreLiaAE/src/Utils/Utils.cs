using System;
using System.Text;

namespace RalreLia.AE.Utils
{
	public class Utils
	{
		/// <summary>
		/// Upper-case hex with no separators, e.g. {0x0A, 0xFF} gives "0AFF".
		/// </summary>
		public static string ByteArrayToHex(byte[] data)
		{
			return data == null ? null : Convert.ToHexString(data);
		}

		/// <summary>
		/// The string's characters as bytes, e.g. the PIN "1234" gives 0x31 0x32 0x33 0x34.
		/// </summary>
		public static byte[] StringToByteArray(string value)
		{
			return Encoding.ASCII.GetBytes(value);
		}
	}
}
