/*
 * Holds the integer codes for card types that PCSCReader stores in its Type property. Static
 * predicates test a code, and an instance's ToString maps the code it wraps to a name.
 */
using System;
namespace RalreLia.AE.ReadersMgt
{
	
	public class CardTypeEnum
	{
		public static int UAE_ID_CARD	=	1;
		/// <summary>
		/// Zero is a real code here, so an int left at its default value tests as SAGEM_SAM_CARD,
		/// not as unknown.
		/// </summary>
		public static int SAGEM_SAM_CARD	=	0;
		public static int UNKNOWN_CARD	= -1;
		public static int UAE_ID_TEST_CARD	=	2;
		
		/// <summary>
		/// Defaults to -1, the UNKNOWN_CARD code.
		/// </summary>
		private int type	=	UNKNOWN_CARD;
		public CardTypeEnum(int type)
		{
			this.type = type;
		}
		
		public String ToString()
		{
			// Any code other than the three known ones, including -1, prints as UNKNOWN_CARD.
			if(IsUAE_ID_Card(type))
				return "UAE_ID_CARD";
			else if(IsUAE_ID_TEST_Card(type))
				return "UAE_ID_TEST_CARD";
			else if(IsSAGEM_SAM_Card(type))
				return "SAGEM_SAM_CARD";
			else
				return "UNKNOWN_CARD";
		}
		public static bool IsUAE_ID_Card(int type)
		{
			if  (type == UAE_ID_CARD)
				return true;
			return false;
		}
		public static bool IsSAGEM_SAM_Card(int type)
		{
			if  (type == SAGEM_SAM_CARD)
				return true;
			return false;
		}
		
		public static bool IsUNKNOWN_Card(int type)
		{
			if  (type == UNKNOWN_CARD)
				return true;
			return false;
		}

		public static bool IsUAE_ID_TEST_Card(int type)
		{
			if  (type == UAE_ID_TEST_CARD)
				return true;
			return false;
		}

	}
}
