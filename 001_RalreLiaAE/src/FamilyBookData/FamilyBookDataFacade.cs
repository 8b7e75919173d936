using RalreLia.AE.ReadersMgt;

namespace RalreLia.AE.FamilyBookData
{
	/// <summary>
	/// Access to the card's family book data through one reader.
	/// </summary>
	public class FamilyBookDataFacade
	{
		private PCSCReader reader;

		public FamilyBookDataFacade(PCSCReader reader)
		{
			this.reader = reader;
		}
	}
}
