/*
 * Represents one PC/SC reader and the card in it. Connect opens a card handle for the set reader
 * name within a given context. ExtractATR reads the card's answer to reset and classifies the card
 * type from it. Disconnect releases the handle. Each Get method creates its data facade once,
 * caches it and passes it this reader, so the shown facades read the current handle on every call.
 * SwitchToMifareEmulation may replace that handle. Connect must run first, because every card call
 * uses cardHandle.
 */
using System;
using RalreLia.AE.SM.Client;
using RalreLia.AE.Config;
using RalreLia.AE.PKI;
using RalreLia.AE.Exceptions;
using RalreLia.AE.Biometrics;
using RalreLia.AE.Mifare;
using RalreLia.AE.FamilyBookData;
using RalreLia.AE.PublicData;
namespace RalreLia.AE.ReadersMgt
{
	public class PCSCReader
	{
		//keep track of public data informations
		private PublicDataFacade publicDataFacade;

		//keep track of family book informations
		private FamilyBookDataFacade familyBookDataFacade;

		//keep track of pki informations
		private PKIFacade pkiFacade;

		//keep track of fingerprints informations
		private BiometricFacade biometricFacade;

       private CardInfo cardInfo;

		//keep track of mifare facade
		private MifareFacade mifareFacade;

		private string readerName; //PC/SC Reader name.
		/// <summary>
		/// Zero is the failure value from both Connect and MF1_SwitchToMifareEmulation; any other
		/// value is the handle every card call goes through.
		/// </summary>
		private uint cardHandle; //Identifield for smart card context.
		private byte[] atr; // Card answer to reset.
		private CardStatusEnum status; //Status of the card and the handle to the UAE ID card
		/// <summary>
		/// Starts as UNKNOWN_CARD and is changed only by ExtractATR.
		/// </summary>
		private int type = CardTypeEnum.UNKNOWN_CARD; // Type of the card
		private bool contactless;
		/// <summary>
		/// Stored only on a successful Connect, so that SwitchToMifareEmulation can hand the same
		/// context to the wrapper.
		/// </summary>
		private uint context;

        public string ReaderName
        {
		      get { return readerName; }
            set { this.readerName = value; }
        }

        public uint CardHandle
		{
			get { return cardHandle; }
		}

		public byte[] ATR
		{
			get { return atr; }
		}

		public CardStatusEnum Status
		{
			get { return status; }
		}

		public int Type
		{
			get { return type; }
		}

	    public void Connect(uint context)
		{
            // ReaderName must be set before connecting.
            if (readerName == null)
                throw new MiddlewareException("PCSC reader name is null.");
			cardHandle = IDCardWrapper.Connect(context, readerName);
			// A zero handle marks failure: status becomes CONNECTION_FAILED and the earlier
			// context is kept. No exception is thrown, so callers must check Status or
			// IsConnected.
			if (cardHandle == 0)
			{
				status = CardStatusEnum.CONNECTION_FAILED;
			}
			else
			{
				status = CardStatusEnum.CONNECTED;
				this.context = context;
			}
		}

		public bool IsContactless()
		{
			return IDCardWrapper.IsContactlessReader(cardHandle) == 1;
		}

		public bool IsMifareEmulationActive()
		{
			return IDCardWrapper.MF1_IsMifareEmulationActive(cardHandle) == 1;
		}

		public void ExtractATR()
		{
			try
			{
				// The 9-byte buffer is only a starting value. The out argument replaces it with
				// whatever the wrapper returns, and a null result is reported as a failure.
				byte[] tmpATR = new byte[9];
				IDCardWrapper.GetATR(cardHandle, out tmpATR);
				if (tmpATR == null)
				{
					throw new MiddlewareException("Can not extract ATR.");
				}
				else
				{
					this.atr = tmpATR;
				}
			}
			catch (MiddlewareException e)
			{
				// Propagate to application 
				throw e;
			}
			catch (System.Exception e)
			{
				// On an unexpected error the stored ATR is cleared, while a MiddlewareException
				// leaves the earlier ATR in place. In both cases the classification below is
				// skipped, so Type keeps its old value.
				this.atr = null;
				throw new MiddlewareException(e.Message);
			}
			
			//update type
			if (ATRSetting.Is_UAE_Card(ATR))
			{
				type = CardTypeEnum.UAE_ID_CARD;
			}
			else if (ATRSetting.Is_UAE_TestCard(ATR))
			{
				type = CardTypeEnum.UAE_ID_TEST_CARD;
			}
			else if (ATRSetting.Is_UAE_SAM(ATR))
			{
				type = CardTypeEnum.SAGEM_SAM_CARD;
			}
			else
			{
				type = CardTypeEnum.UNKNOWN_CARD;
			}
		}

        public CardInfo GetCardInfo()
        {
            // Created on first request and reused until Disconnect clears it. The Get methods
            // below follow the same lazy pattern.
            if (cardInfo == null)
            {
                cardInfo = new CardInfo(this);
            }
            return cardInfo;
        }

		public PublicDataFacade GetPublicDataFacade()
		{
            if (publicDataFacade == null)
            {
                publicDataFacade = new PublicDataFacade(this);
            }
            return publicDataFacade;
		}

		public FamilyBookDataFacade GetFamilyBookDataFacade()
		{
            if (familyBookDataFacade == null)
            {
                familyBookDataFacade = new FamilyBookDataFacade(this);
            }
            return familyBookDataFacade;
            
		}

		public BiometricFacade GetBiometricFacade()
		{
            if (biometricFacade == null)
            {
                biometricFacade = new BiometricFacade(this);
            }
            return biometricFacade;		
		}

		public PKIFacade GetPKIFacade()
		{
            if (pkiFacade == null)
            {
                pkiFacade = new PKIFacade(this);    
            }
            return pkiFacade;
		}
		
		public MifareFacade SwitchToMifareEmulation(int readerID)
		{
			// A contact reader gets null here rather than an exception.
			if (!IsContactless())
				return null;
			// The facade is created before any switch, so it stays cached even if the switch below
			// throws.
			if (mifareFacade == null)
				mifareFacade = new MifareFacade(this);
			// If emulation is already active, the existing handle is kept and no switch is made.
			if (!IsMifareEmulationActive())
			{	
				// A non-zero result replaces cardHandle, so facades reading CardHandle afterwards
				// use the emulation handle. A zero result raises E_SWITCH_TO_MIFARE and leaves the
				// old handle in place.
				uint mifareCardHandle = IDCardWrapper.MF1_SwitchToMifareEmulation(readerID, context, cardHandle, readerName);
				// The handle has changed!
				if (mifareCardHandle == 0)
					throw new MiddlewareException(ErrorCodes.E_SWITCH_TO_MIFARE);
				else
					cardHandle = mifareCardHandle;
			}
			return mifareFacade;
		}
		

        public void Disconnect()
        {
			try
			{
				// The cached facades are dropped only after the wrapper call returns. The next Get
				// call then builds fresh ones bound to this reader.
				IDCardWrapper.Disconnect(this.cardHandle);
                // Clear facades
                publicDataFacade = null;
                cardInfo = null;
                pkiFacade = null;
                biometricFacade = null;
			}
			catch(MiddlewareException e)
			{
				// Propagate to application 
				throw e;
			}
			catch(System.Exception e)
			{
				throw new MiddlewareException(e);
			}
			// Reached only when no exception was thrown, so a failed disconnect leaves Status as
			// it was.
			status = CardStatusEnum.DISCONNECTED;
        }

        public bool IsConnected() 
		{
           	  // Only CONNECTED counts; CONNECTION_FAILED and DISCONNECTED both give false.
           	  if (status == CardStatusEnum.CONNECTED) 
			   {
                  return true;       
              }
              return false;
		}

	}
}
