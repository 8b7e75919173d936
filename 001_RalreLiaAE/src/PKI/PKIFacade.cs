using RalreLia.AE.ReadersMgt;

namespace RalreLia.AE.PKI
{
	/// <summary>
	/// Access to the card's PKI applet through one reader.
	/// </summary>
	public class PKIFacade
	{
		private PCSCReader reader;

		public PKIFacade(PCSCReader reader)
		{
			this.reader = reader;
		}
	}
}
