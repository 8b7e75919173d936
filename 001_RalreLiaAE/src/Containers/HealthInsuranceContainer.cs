/*
 * Gives access to the health insurance area on the card: creating keys, PINs and data files,
 * reading and writing data, and freezing access conditions. Each method passes the reader's
 * current card handle and its own arguments straight to the matching IDCardWrapper call. A
 * negative result becomes a MiddlewareException carrying that code, while zero and positive
 * results count as success. The class keeps no state besides the reader, so a card must already be
 * connected, and every read or write supplies its own PIN and key.
 */
using System;
using RalreLia.AE.ReadersMgt;
using RalreLia.AE.Exceptions;

namespace RalreLia.AE.Containers
{
	/// <summary>
	/// HealthInsuranceContainer class represents helth Insuranse container. 
	/// </summary>
	public class HealthInsuranceContainer
	{
		private PCSCReader reader;

		/// <summary>
		/// Constructor sets ID card reader.
		/// </summary>
		/// <param name="reader"> - card reader.</param>
		public HealthInsuranceContainer(PCSCReader reader)
		{
			// Only the reader is stored, not its handle, so each call uses whatever handle the
			// reader holds at that moment. The reader must be non-null, since every method
			// dereferences it.
			this.reader = reader;
		}

		/// <summary>
		/// The method creates a new key (in the container) with the specific file ID
		/// and the specific number (index) for the HealthInsurance container.
		/// </summary>
		/// <param name="keyFileID">File ID of the key file.</param>
		/// <param name="keyNumber">Number (index) of the new key in the HealthInsurance container.</param>
		/// <param name="keyValue">Value of the new key (8 bytes).</param>
		public void CreateKey(byte keyFileID, byte keyNumber, byte[] keyValue)
		{
			// The key file ID, key number and value go to the card unchanged. UpdateData and
			// ReadData later name a key by the same file ID and number pair.
			int result = IDCardWrapper.HealthInsuranceCreateKey(
				reader.CardHandle, 
				keyFileID, 
				keyNumber,
				keyValue);

			if (result < 0)
				throw new MiddlewareException(result);			
		}

		/// <summary>
		/// The method creates a new PIN (in the HealthInsurance Container) with the specific number (index)
		/// and value.
		/// </summary>
		/// <param name="pinNumber">Number (index) of the new PIN in the HealthInsurance container.</param>
		/// <param name="pinValue">Value of the new PIN (8 bytes).</param>
		public void CreatePin(byte pinNumber, byte[] pinValue)
		{
			// pinNumber is the index that UpdateData and ReadData later pass together with a PIN
			// value.
			int result = IDCardWrapper.HealthInsuranceCreatePIN(
				reader.CardHandle,
				pinNumber,
				pinValue);

			if (result < 0)
				throw new MiddlewareException(result);			
		}

		/// <summary>
		/// The method creates a new data file within the card with the specified
		/// file id and with the same access conditions as the Identity data file.
		/// </summary>
		/// <param name="fileID">File ID of the new file.</param>
		/// <param name="readAC">Read access condition.</param>
		/// <param name="updateAC">Update access condition.</param>
		/// <param name="fileSize">Size of the data file.</param>
		public void CreateDataFile(byte fileID, FAC readAC, FAC updateAC, int fileSize)
		{
			// The two FAC objects and fileSize are forwarded as given. The offsets later passed to
			// UpdateData and ReadData are positions in the file created here.
			int result = IDCardWrapper.HealthInsuranceCreateDataFile(
				reader.CardHandle, 
				fileID, 
				readAC,
				updateAC,
				fileSize);

			if (result < 0)
				throw new MiddlewareException(result);						
		}

		/// <summary>
		/// The method updates data in the HealthInsurance container.
		/// </summary>
		/// <param name="fileID">File ID of the data file in the container.</param>
		/// <param name="pinNumber">PIN number (index) for user's authentication.</param>
		/// <param name="pinValue">The value of the PIN.</param>
		/// <param name="keyFileID">File ID of the key file in the container for SCP.</param>
		/// <param name="keyNumber">Key number (index) in the key file for SCP.</param>
		/// <param name="keyValue">Key value for the SCP.</param>
		/// <param name="offset">Offset in the data file to store the data.</param>
		/// <param name="data">Data to be stored in the container (byte array).</param>
		public void UpdateData(byte fileID, byte pinNumber,	byte[] pinValue, byte keyFileID, byte
			keyNumber, byte[] keyValue,	int offset,	byte[] data)
		{
			// The PIN and key travel with every write; nothing from an earlier call is reused. A
			// result of zero or more means the write succeeded.
			int result = IDCardWrapper.HealthInsuranceUpdateBinary(
				reader.CardHandle, fileID, pinNumber, pinValue,
				keyFileID, keyNumber, keyValue,	offset,	data);
			if (result < 0)
				throw new MiddlewareException(result);			
		}

		/// <summary>
		/// The method reads data from the HealthInsurance container.
		/// </summary>
		/// <param name="fileID">File ID of the data file in the container.</param>
		/// <param name="pinNumber">PIN number (index) for user's authentication.</param>
		/// <param name="pinValue">The value of the PIN.</param>
		/// <param name="keyFileID">File ID of the key file in the container for SCP.</param>
		/// <param name="keyNumber">Key number (index) in the key file for SCP.</param>
		/// <param name="keyValue">Key value for the SCP.</param>
		/// <param name="offset">Offset in the data file to read data from.</param>
		/// <param name="size">The size of data to be read.</param>
		/// <returns>Data read from the file (byte array).</returns>
		public byte[] ReadData(byte fileID,byte pinNumber, byte[] pinValue, byte keyFileID, byte keyNumber,
			byte[] keyValue,int offset,int size)
		{
			// Only a starting value: the out argument means the wrapper's array is what gets
			// returned. Its length is not compared with size here.
			byte[] readBuf = new byte[] {};
			int result = IDCardWrapper.HealthInsuranceReadBinary(
				reader.CardHandle, 
				fileID,
				pinNumber,
				pinValue,
				keyFileID,
				keyNumber,
				keyValue,
				offset,
				size,
				out readBuf);
			// On a negative result the exception is thrown and no data is returned.
			if (result < 0)
				throw new MiddlewareException(result);			
			return readBuf;
		}

		/// <summary>
		/// The method freezes the access conditions of the data file. The
		/// freeze of the access conditions is done by invalidating the access condition
		/// files.
		/// </summary>
		/// <param name="fileID">File ID of the data file to be frozen.</param>
		/// <param name="lockUpdate">Boolean parameter determines if update conditions should be
		/// frozen.</param>
		/// <param name="lockRead">Boolean parameter determines if read conditions should be
		/// frozen.</param>
		public void FreezeAccessConditions(byte fileID, bool lockUpdate, bool lockRead)
		{
			// Each flag chooses one kind of condition to freeze. The call is still made when both
			// flags are false.
			int result = IDCardWrapper.HealthInsuranceFreezeAccessConditions(reader.CardHandle,
				fileID, lockUpdate, lockRead);
			if (result < 0)
				throw new MiddlewareException(result);			
		}
	}
}
