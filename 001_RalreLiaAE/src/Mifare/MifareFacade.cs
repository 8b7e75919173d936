/*
 * Forwards load-key, block read, block write and key update calls to IDCardWrapper with the card
 * handle of the reader given at construction. Failures become a MiddlewareException carrying the
 * wrapper's return code.
 */
using RalreLia.AE.Exceptions;
using RalreLia.AE.ReadersMgt;
using System;

namespace RalreLia.AE.Mifare
{
    public class MifareFacade
    {
        private PCSCReader reader;

        public MifareFacade(PCSCReader reader)
        {
            this.reader = reader;
        }

        public void LoadKey(byte keyNum, byte[] key) {
            int ret = IDCardWrapper.MF1_LoadKey(reader.CardHandle, keyNum, key);
            // Any nonzero return code is failure, and it goes unchanged into the exception;
            // UpdateBinary and UpdateKey follow the same rule.
            if (ret != 0)
            {
                throw new MiddlewareException(ret);
            }
        }

        public byte[] ReadBinary(byte blockNum, Byte keyNum, Byte keyType) {
            byte[] binary;

            int ret = IDCardWrapper.MF1_ReadBinary(reader.CardHandle, blockNum, keyNum, keyType, out binary);
            // Failure here is judged by a null output rather than by ret, so data that comes back
            // alongside a nonzero ret is still returned.
            if (binary == null)
            {
                throw new MiddlewareException(ret);
            }

            return binary;
        }

        public void UpdateBinary(byte blockNum, Byte keyNum, Byte keyType, byte[] data)
        {

            int ret = IDCardWrapper.MF1_UpdateBinary(reader.CardHandle, blockNum, keyNum, keyType, data);
            if (ret != 0)
            {
                throw new MiddlewareException(ret);
            }
        }

        public void UpdateKey(byte sectorNum, byte keyNum, Byte keyType, byte[] AuthKey, byte[] Key)
        {
            int ret = IDCardWrapper.MF1_UpdateKey(reader.CardHandle, sectorNum, keyNum, keyType, AuthKey, Key);
            if (ret != 0)
            {
                throw new MiddlewareException(ret);
            }
        }
    }
}
