/*
 * Gives access to the defense area on the card: creating keys, PINs and data files, reading and
 * writing data, and freezing access conditions. Every method hands the reader's current card
 * handle and its arguments to the matching IDCardWrapper call. A negative result is raised as a
 * MiddlewareException holding that code, and any other result counts as success. Only the reader
 * is kept, so a card must already be connected, and each read or write brings its own PIN and key.
 */
using System;
using RalreLia.AE.ReadersMgt;
using RalreLia.AE.Exceptions;

namespace RalreLia.AE.Containers
{
	/// <summary>
	/// DefenseContainer class represents Defense container. 
	/// </summary>
	public class DefenseContainer
	{
		private PCSCReader reader;

		/// <summary>
		/// Constructor sets ID card reader.
		/// </summary>
		/// <param name="reader"> - card reader.</param>
		public DefenseContainer(PCSCReader reader)
		{
			// The reader is stored, not its handle, so each call sees the handle the reader holds
			// at that moment. A null reader would fail on first use, since every method
			// dereferences it.
			this.reader = reader;
		}

		/// <summary>
		/// The method creates a new key (in the container) with the specific file ID
		/// and the specific number (index) for the Defense container.
		/// </summary>
		/// <param name="keyFileID">File ID of the key file.</param>
		/// <param name="keyNumber">Number (index) of the new key in the Defense container.</param>
		/// <param name="keyValue">Value of the new key (8 bytes).</param>
		public void CreateKey(byte keyFileID, byte keyNumber, byte[] keyValue)
		{
			// The key arguments go to the card unchanged. UpdateData and ReadData later pick the
			// key by the same file ID and number.
			int result = IDCardWrapper.DefenseCreateKey(
				reader.CardHandle, 
				keyFileID, 
				keyNumber,
				keyValue);

			if (result < 0)
				throw new MiddlewareException(result);			
		}

		/// <summary>
		/// The method creates a new PIN (in the Defense Container) with the specific number (index)
		/// and value.
		/// </summary>
		/// <param name="pinNumber">Number (index) of the new PIN in the Defense container.</param>
		/// <param name="pinValue">Value of the new PIN (8 bytes).</param>
		public void CreatePin(byte pinNumber, byte[] pinValue)
		{
			// The index set here is the pinNumber that UpdateData and ReadData later send along
			// with a PIN value.
			int result = IDCardWrapper.DefenseCreatePIN(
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
			// The FAC objects and fileSize are forwarded as given. UpdateData and ReadData offsets
			// refer to positions in this file.
			int result = IDCardWrapper.DefenseCreateDataFile(
				reader.CardHandle, 
				fileID, 
				readAC,
				updateAC,
				fileSize);

			if (result < 0)
				throw new MiddlewareException(result);						
		}

		/// <summary>
		/// The method updates data in the Defense container.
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
			// Each write carries its own PIN and key, because nothing from earlier calls is kept.
			// A non-negative result means success.
			int result = IDCardWrapper.DefenseUpdateBinary(
				reader.CardHandle, fileID, pinNumber, pinValue,
				keyFileID, keyNumber, keyValue,	offset,	data);
			if (result < 0)
				throw new MiddlewareException(result);			
		}

		/// <summary>
		/// The method reads data from the Defense container.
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
			// Only a starting value: the wrapper's out array is returned, and its length is not
			// compared with size.
			byte[] readBuf = new byte[] {};
			int result = IDCardWrapper.DefenseReadBinary(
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
			// Each flag picks one kind of condition to freeze. The call is made even when both are
			// false.
			int result = IDCardWrapper.DefenseFreezeAccessConditions(reader.CardHandle,
				fileID, lockUpdate, lockRead);
			if (result < 0)
				throw new MiddlewareException(result);			
		}
	}
}
