using RalreLia.AE.ReadersMgt;

namespace RalreLia.AE.PublicData
{
	/// <summary>
	/// Access to the card's public data through one reader.
	/// </summary>
	public class PublicDataFacade
	{
		private PCSCReader reader;

		public PublicDataFacade(PCSCReader reader)
		{
			this.reader = reader;
		}
	}
}
