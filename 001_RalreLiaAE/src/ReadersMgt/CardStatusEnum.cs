namespace RalreLia.AE.ReadersMgt
{
	/// <summary>
	/// The PCSCWrappers.CardStatus enumeration defines all the status of the card.
	/// </summary>
	public enum CardStatusEnum
	{
		/// <summary>
		/// Communication Error, Card can be out of range.
		/// <br/>
		/// </summary>
		CONNECTION_FAILED= -1,
		/// <summary>
		/// The card is disconnected.
		/// </summary>
		DISCONNECTED= 0,
		/// <summary>
		/// The card is connected.
		/// </summary>
		CONNECTED= 1
	}
}
