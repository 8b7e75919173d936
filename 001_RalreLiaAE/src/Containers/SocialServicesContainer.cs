/*
 * Gives access to the social services area on the card: creating keys, PINs and data files,
 * reading and writing data, and freezing access conditions. Each method forwards the reader's
 * current card handle and its arguments to the matching IDCardWrapper call. A negative result
 * becomes a MiddlewareException with that code, while zero or a positive value counts as success.
 * Apart from the reader, the class holds no state, so the card must already be connected, and each
 * read or write carries its own PIN and key.
 */
using System;
using RalreLia.AE.ReadersMgt;
using RalreLia.AE.Exceptions;

namespace RalreLia.AE.Containers
{
	/// <summary>
	/// SocialServicesContainer class represents Social Services container. You can 
	/// access it by creating a new instance of SocialServicesContainer.
	/// (see also PCSCReader).
	/// </summary>
	public class SocialServicesContainer
	{
		private PCSCReader reader;

		/// <summary>
		/// Constructor accepts the reader on which all SocialServicesContainer
		/// operations are performed.
		/// </summary>
		/// <param name="reader">Reader to be used for container operations.</param>
		public SocialServicesContainer(PCSCReader reader)
		{
			// The reader is kept rather than a copy of its handle, so every operation uses the
			// handle the reader holds when it runs. The reader must not be null, because each
			// method dereferences it.
			this.reader = reader;
		}

		/// <summary>
		/// The method creates a new key (in the container) with the specific file ID
		/// and the specific number (index) for the SocialServices container.
		/// </summary>
		/// <param name="keyFileID">File ID of the key file.</param>
		/// <param name="keyNumber">Number (index) of the new key in the SocialServices container.</param>
		/// <param name="keyValue">Value of the new key (8 bytes).</param>
		public void CreateKey(byte keyFileID, byte keyNumber, byte[] keyValue)
		{
			// The file ID, number and value reach the card as given. The same file ID and number
			// pair later selects this key in UpdateData and ReadData.
			int result = IDCardWrapper.SocialServicesCreateKey(
				reader.CardHandle, 
				keyFileID, 
				keyNumber,
				keyValue);

			if (result < 0)
				throw new MiddlewareException(result);			
		}

		/// <summary>
		/// The method creates a new PIN (in the SocialServices Container) with the specific number (index)
		/// and value.
		/// </summary>
		/// <param name="pinNumber">Number (index) of the new PIN in the SocialServices container.</param>
		/// <param name="pinValue">Value of the new PIN (8 bytes).</param>
		public void CreatePin(byte pinNumber, byte[] pinValue)
		{
			// The index chosen here is what UpdateData and ReadData pass as pinNumber along with a
			// PIN value.
			int result = IDCardWrapper.SocialServicesCreatePIN(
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
			// The FAC arguments and fileSize are forwarded without change. Later offsets in
			// UpdateData and ReadData address the file created here.
			int result = IDCardWrapper.SocialServicesCreateDataFile(
				reader.CardHandle, 
				fileID, 
				readAC,
				updateAC,
				fileSize);

			if (result < 0)
				throw new MiddlewareException(result);						
		}

		/// <summary>
		/// The method updates data in the SocialServices container.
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
			// Nothing from an earlier call is reused, so every write must carry its PIN and key
			// again. Any non-negative result is taken as success.
			int result = IDCardWrapper.SocialServicesUpdateBinary(
				reader.CardHandle, fileID, pinNumber, pinValue,
				keyFileID, keyNumber, keyValue,	offset,	data);
			if (result < 0)
				throw new MiddlewareException(result);			
		}

		/// <summary>
		/// The method reads data from the SocialServices container.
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
			// Only a starting value, since the wrapper assigns the out argument and its array is
			// what gets returned. Its length is not checked against size here.
			byte[] readBuf = new byte[] {};
			int result = IDCardWrapper.SocialServicesReadBinary(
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
			// Each flag selects one kind of condition to freeze. The wrapper is called even when
			// both flags are false.
			int result = IDCardWrapper.SocialServicesFreezeAccessConditions(reader.CardHandle,
				fileID, lockUpdate, lockRead);
			if (result < 0)
				throw new MiddlewareException(result);			
		}
	}
}
