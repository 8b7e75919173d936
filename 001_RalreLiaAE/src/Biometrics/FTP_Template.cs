namespace RalreLia.AE.Biometrics
{
	/// <summary>
	/// A fingerprint template in one of the FTP_TemplateType formats.
	/// </summary>
	public class FTP_Template
	{
		public int Format { get; set; }
		public int FingerIndex { get; set; }
		public byte[] Fingerprint { get; set; }

		/// <summary>
		/// The VERIFY data for on-card matching: the template's minutiae (tag 81) inside a
		/// biometric data template (tag 7F2E), with BER-TLV lengths.
		/// </summary>
		public byte[] PrepareDataForOncardMatching()
		{
			byte[] inner = Tlv(new byte[] { 0x81 }, Fingerprint);
			return Tlv(new byte[] { 0x7F, 0x2E }, inner);
		}

		private static byte[] Tlv(byte[] tag, byte[] value)
		{
			byte[] length = value.Length < 0x80 ? new byte[] { (byte)value.Length }
				: value.Length < 0x100 ? new byte[] { 0x81, (byte)value.Length }
				: new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length };
			byte[] result = new byte[tag.Length + length.Length + value.Length];
			tag.CopyTo(result, 0);
			length.CopyTo(result, tag.Length);
			value.CopyTo(result, tag.Length + length.Length);
			return result;
		}
	}
}
