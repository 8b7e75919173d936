/*
 * Reads identification values from the card in a reader through IDCardWrapper, one getter per
 * value. Most getters keep the first successful result in a field and return it on later calls
 * without touching the card; GetCardSerialNumber reads the card every time. A null result from the
 * wrapper becomes a MiddlewareException with a descriptive message, MiddlewareExceptions pass
 * through, and any other exception is wrapped in a MiddlewareException. GetCardVersion differs: it
 * judges failure by a negative return code and treats 0 as not yet read.
 */
using RalreLia.AE.Exceptions;

namespace RalreLia.AE.ReadersMgt
{
    public class CardInfo
    {
        /// <summary>
        /// Only the reader's CardHandle is used, read at each call. Cached fields are not refreshed
        /// if that handle later refers to a different card.
        /// </summary>
        private PCSCReader reader;

        private byte[] cplc0101;

        private byte[] cplc9F7F;

        private byte[] cardSerialNumber;

        private byte[] chipSerialNumber;
        private byte[] issuerSerialNumber;
        private byte[] issuerReferenceNumber;


        private byte[] mocSerialNumber;
        private byte[] mocAppletState;
        private byte[] maxFailedMatch;
        private byte[] mocAlgorithmVersion;
        /// <summary>
        /// 0 means not yet read; see GetCardVersion.
        /// </summary>
        private int cardVersion;

        public CardInfo(PCSCReader reader)
        {
            this.reader = reader;
        }

        /// <summary>
        /// Unlike the other getters, this one has no cache check, so each call goes to the card,
        /// though the result is also kept in cardSerialNumber.
        /// </summary>
        public byte[] GetCardSerialNumber()
        {
            try
            {
                IDCardWrapper.GetCardSerialNumber(reader.CardHandle, out cardSerialNumber);
                if (cardSerialNumber == null)
                {
                    throw new MiddlewareException("can not read card serial number.");
                }
            }
            catch (MiddlewareException mex)
            {
                // An unsupported-implementation error is not thrown; the caller gets the 30 ASCII
                // bytes of the text E_NOT_SUPPORTED_IMPLEMENTATION instead. IsCardGenuine and
                // IsCardGenuineEx require an 8-byte serial, so there this value fails their size
                // check.
                if(mex.Code == ErrorCodes.E_NOT_SUPPORTED_IMPLEMENTATION)
                {
                    return System.Text.Encoding.ASCII.GetBytes("E_NOT_SUPPORTED_IMPLEMENTATION");
                }
                throw mex;
            }
            catch (System.Exception ex)
            {
                // Callers therefore see only MiddlewareException from this method, whatever the
                // wrapper throws.
                throw new MiddlewareException(ex);
            }
            return cardSerialNumber;
        }

        /// <summary>
        /// Cached getter: a non-null field is returned without a card read. The field is set only
        /// through the wrapper's out parameter, so a read that yields null leaves it null and the
        /// next call tries the card again.
        /// </summary>
        public byte[] GetChipSerialNumber()
        {
            if (chipSerialNumber != null)
            {
                return chipSerialNumber;
            }

            try
            {
                IDCardWrapper.GetChipSerialNumber(reader.CardHandle, out chipSerialNumber);
                if (chipSerialNumber == null)
                {
                    throw new MiddlewareException("can not read chip serial number.");
                }
            }
            catch (MiddlewareException mex)
            {
                // This catch must stay before the general one; otherwise the "can not read"
                // exception thrown just above would be caught again and wrapped in a second
                // MiddlewareException.
                throw mex;
            }
            catch (System.Exception ex)
            {
                throw new MiddlewareException(ex);
            }
            return chipSerialNumber;
        }

        public byte[] GetIssuerSerialNumber()
        {
            if (issuerSerialNumber != null)
            {
                return issuerSerialNumber;
            }

            try
            {
                IDCardWrapper.GetIssuerSerialNumber(reader.CardHandle, out issuerSerialNumber);
                if (issuerSerialNumber == null)
                {
                    throw new MiddlewareException("can not read issuer serial number.");
                }
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (System.Exception ex)
            {
                throw new MiddlewareException(ex);
            }
            return issuerSerialNumber;
        }

        public byte[] GetIssuerReferenceNumber()
        {
            if (issuerReferenceNumber != null)
            {
                return issuerReferenceNumber;
            }

            try
            {
                IDCardWrapper.GetIssuerReferenceNumber(reader.CardHandle, out issuerReferenceNumber);
                if (issuerReferenceNumber == null)
                {
                    throw new MiddlewareException("can not read issuer reference number.");
                }
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (System.Exception ex)
            {
                throw new MiddlewareException(ex);
            }
            return issuerReferenceNumber;
        }



        public byte[] GetCPLC0101()
        {
            if (cplc0101 != null)
            {
                return cplc0101;
            }

            try
            {
                IDCardWrapper.GetCPLC0101(reader.CardHandle, out cplc0101);
                if (cplc0101 == null)
                {
                    throw new MiddlewareException("can not read cplc tag 0101.");
                }
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (System.Exception ex)
            {
                throw new MiddlewareException(ex);
            }
            return cplc0101;
        }

        public byte[] GetCPLC9F7F()
        {
            if (cplc9F7F != null)
            {
                return cplc9F7F;
            }
            
            try
            {
                IDCardWrapper.GetCPLC9F7F(reader.CardHandle, out cplc9F7F);
                if (cplc9F7F == null)
                {
                    throw new MiddlewareException("can not read cplc tag 9f 7f.");
                }
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (System.Exception ex)
            {
                throw new MiddlewareException(ex);
            }
            return cplc9F7F;
        }

        /// <summary>
        /// MatchOnCard in SecureMessagingActions reads this value, so after its first success later
        /// matches reuse the cached serial.
        /// </summary>
        public byte[] GetMOCSerialNumber()
        {
            if(mocSerialNumber != null)
            {
                return mocSerialNumber;
            }
            try
            {
                IDCardWrapper.GetMOCSerialNumber(reader.CardHandle, out mocSerialNumber);
                if (mocSerialNumber == null)
                {
                    throw new MiddlewareException("can not read MOC applet serial number.");
                }
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (System.Exception ex)
            {
                throw new MiddlewareException(ex);
            }
            return mocSerialNumber;
        }

        public byte[] GetMOCAppletState()
        {
            if (mocAppletState != null)
            {
                return mocAppletState;
            }
            try
            {
                IDCardWrapper.GetMOCAppletState(reader.CardHandle, out mocAppletState);
                if (mocAppletState == null)
                {
                    throw new MiddlewareException("can not read moc applet state.");
                }
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (System.Exception ex)
            {
                throw new MiddlewareException(ex);
            }
            return mocAppletState;
        }

        public byte[] GetMaxFailedMatch()
        {
            if (maxFailedMatch != null)
            {
                return maxFailedMatch;
            }
            try
            {
                IDCardWrapper.GetMaxFailedMatch(reader.CardHandle, out maxFailedMatch);
                if (maxFailedMatch == null)
                {
                    throw new MiddlewareException("can not read max failed match.");
                }
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (System.Exception ex)
            {
                throw new MiddlewareException(ex);
            }
            return maxFailedMatch;
        }

        public byte[] GetMOCAlgorithmVersion()
        {
            if (mocAlgorithmVersion != null)
            {
                return mocAlgorithmVersion;
            }
            try
            {
                IDCardWrapper.GetMOCAlgorithmVersion(reader.CardHandle, out mocAlgorithmVersion);
                if (mocAlgorithmVersion == null)
                {
                    throw new MiddlewareException("can not read MOC application algorithm version.");
                }
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (System.Exception ex)
            {
                throw new MiddlewareException(ex);
            }
            return mocAlgorithmVersion;
        }

        /// <summary>
        /// 0 doubles as the not-yet-read marker, so a card that reports version 0 is queried again
        /// on every call. Only a negative ret counts as failure; any ret of 0 or above returns
        /// whatever the wrapper wrote to cardVersion. PkiAuthenticate and PkiResetPIN choose the
        /// serial source and command bytes from this value.
        /// </summary>
        public int GetCardVersion()
        {
            if (cardVersion != 0)
            {
                return cardVersion;
            }
            try
            {
                int ret = IDCardWrapper.GetCardVersion(reader.CardHandle,out cardVersion);
                if (ret<0)
                {
                    throw new MiddlewareException(ret);
                }
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (System.Exception ex)
            {
                throw new MiddlewareException(ex);
            }
            return cardVersion;
        }
    }
}
