using System;

namespace RalreLia.AE.Config
{
	/// <summary>
	/// Classifies a card by the prefix of its answer to reset. The prefixes are settings, in hex.
	/// </summary>
	public class ATRSetting
	{
		public static string UAE_CARD_ATR_PREFIX = "3B8F8001803180";
		public static string UAE_TEST_CARD_ATR_PREFIX = "3B8F8001803181";
		public static string UAE_SAM_ATR_PREFIX = "3B6E00000031C0";

		public static bool Is_UAE_Card(byte[] atr)
		{
			return StartsWith(atr, UAE_CARD_ATR_PREFIX);
		}

		public static bool Is_UAE_TestCard(byte[] atr)
		{
			return StartsWith(atr, UAE_TEST_CARD_ATR_PREFIX);
		}

		public static bool Is_UAE_SAM(byte[] atr)
		{
			return StartsWith(atr, UAE_SAM_ATR_PREFIX);
		}

		private static bool StartsWith(byte[] atr, string prefix)
		{
			return atr != null && Utils.Utils.ByteArrayToHex(atr).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
		}
	}
}
