/*
 * Keeps one PC/SC context and the readers found in it, and picks readers by ATR, name or detected
 * card type. DiscoverReaders must run before any selection: it creates the context on first use,
 * disconnects readers from the previous scan, lists reader names and builds a PCSCReader for each.
 * Selection methods scan in list order and return the first match, or null when nothing matches or
 * no scan has run. CloseContext sets the context back to 0, so the next DiscoverReaders opens a
 * new one.
 */
using RalreLia.AE.Exceptions;
using System;

namespace RalreLia.AE.ReadersMgt
{
    public class ReaderManagement
    {
        private PCSCReader[] readers;


        public PCSCReader[] Readers
        {
            get { return readers; }
        }

        /// <summary>
        /// 0 means no context; DiscoverReaders checks this to decide whether to establish one.
        /// </summary>
        private uint context;

        public uint Context
        {
            get { return context; }
        }


        public void DiscoverReaders()
        {
            if (context == 0)
            {
                EstablishContext();
            }

            // Runs before readers is replaced, while the previous PCSCReader objects can still be
            // reached.
            DisconnectAllReaders();


            String[] readersList = IDCardWrapper.ListReaders(context);
            // A null list gives an empty array rather than null, so the selectors fall through
            // their loops and return null.
            if (readersList == null)
            {
                readers = new PCSCReader[0];
            }
            else
            {
                readers = new PCSCReader[readersList.Length]; 
                for (int i = 0; i < readersList.Length; i++)
                {
                    readers[i] = new PCSCReader();
                    readers[i].ReaderName = readersList[i];
                    try
                    {
                        // A failed connection is swallowed, so the reader still appears in the
                        // array, without an ATR. ExtractATR runs only when the connection reports
                        // connected.
                        readers[i].Connect(context);
                        if (readers[i].IsConnected())
                        {
                            readers[i].ExtractATR();
                        }
                    }
                    catch (MiddlewareException)
                    {

                    }
                }
            }
        }

        public PCSCReader SelectReaderByATR(byte[] ATR)
        {
            if (ATR == null || readers == null)
            {
                return null;
            }
            for (int i = 0; i < readers.Length; i++)
            {
                // Readers without an ATR are skipped. The comparison is byte by byte over the
                // whole sequence, so lengths must match too.
                if (readers[i].ATR != null && readers[i].ATR.AsSpan().SequenceEqual(ATR))
                {
                    return readers[i];
                }
            }
            return null;

        }

        public PCSCReader SelectReaderByName(String readerName)
        {
            if (readerName == null || readers == null)
            {
                return null;
            }
            for (int i = 0; i < readers.Length; i++)
            {
                // Exact, case-sensitive name match.
                if (readers[i].ReaderName != null && readers[i].ReaderName.Equals(readerName))
                {
                    return readers[i];
                }
            }
            return null;

        }

        public PCSCReader SelectTestIDCardReader()
        {
            if (readers == null)
            {
                return null;
            }
            for (int i = 0; i < readers.Length; i++)
            {
                if (readers[i].IsConnected() && CardTypeEnum.IsUAE_ID_TEST_Card(readers[i].Type))
                {
                    return readers[i];
                }
            }
            return null;
        }

        public PCSCReader SelectIDCardReader()
        {
            if (readers == null)
            {
                return null;
            }
            for (int i = 0; i < readers.Length; i++)
            {
                // Unlike SelectTestIDCardReader, no IsConnected check is made here; the choice
                // rests on Type and the contactless flag alone.
                if (CardTypeEnum.IsUAE_ID_Card(readers[i].Type) && !readers[i].IsContactless())
                {
                    return readers[i];
                }
            }
            return null;
        }

        public PCSCReader SelectIDCardContactlessReader()
        {
            if (readers == null)
            {
                return null;
            }
            for (int i = 0; i < readers.Length; i++)
            {
                if (CardTypeEnum.IsUAE_ID_Card(readers[i].Type) && readers[i].IsContactless())
                {
                    return readers[i];
                }
            }
            return null;
        }

        public PCSCReader SelectSAM()
        {
            if (readers == null)
            {
                return null;
            }
            for (int i = 0; i < readers.Length; i++)
            {
                if (CardTypeEnum.IsSAGEM_SAM_Card(readers[i].Type))
                {
                    return readers[i];
                }
            }
            return null;
        }

        public void DisconnectAllReaders()
        {
            if (readers == null)
            {
                return;
            }

                for (int i = 0; i < readers.Length; i++)
            {
                // Only readers whose status is CONNECTED are disconnected, and a failure on one
                // does not stop the rest.
                if (readers[i].Status == CardStatusEnum.CONNECTED)
                {
                    try
                    {
                        readers[i].Disconnect();
                    }
                    catch (MiddlewareException)
                    {

                    }
                }
            }
        }

        public void EstablishContext()
        {
            try
            {
                context = IDCardWrapper.EstablishContext();
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (Exception ex)
            {
                // Non-middleware exceptions keep only their message here.
                throw new MiddlewareException(ex.Message);
            }
        }

        public void CloseContext()
        {
            try
            {
                // On a negative ret the exception is thrown before context is reset, so the old
                // value stays stored.
                int ret = IDCardWrapper.CloseContext(context);
                if (ret < 0)
                {
                    throw new MiddlewareException("Disconnection failed.");
                }
                context = 0;
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (Exception ex)
            {
                throw new MiddlewareException(ex.Message);
            }
        }

    }
}
