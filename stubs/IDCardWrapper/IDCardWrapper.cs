// Stand-in for the vendor's native card middleware (IDCardWrapper) with the PC/SC readers and the
// cards behind it. The readers and cards come from the JSON file named by the environment variable
// UAE_CARD_FILE (see 001_RalreLiaAE/Example/card.json), read when a context is established. The
// state of each card (Mifare blocks and keys, container files, PINs, failed matches) lives while
// the process runs. Secure messaging uses HMAC-SHA256 under the card's "secret_key"; fingerprint
// matching is a byte-similarity score from 0 to 20000.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalreLia.AE.Biometrics;
using RalreLia.AE.Biometrics.Exceptions;
using RalreLia.AE.Containers;
using RalreLia.AE.Exceptions;

namespace RalreLia.AE
{
	public static class IDCardWrapper
	{
		public const string CardFileVariable = "UAE_CARD_FILE";

		// The stand-in's own codes, beside the ones the library names in ErrorCodes.
		public const int E_NO_CONTEXT = -2001;
		public const int E_INVALID_HANDLE = -2002;
		public const int E_WRONG_PIN = -2003;
		public const int E_WRONG_KEY = -2004;
		public const int E_ACCESS_DENIED = -2005;
		public const int E_FILE_NOT_FOUND = -2006;
		public const int E_OUT_OF_RANGE = -2007;
		public const int E_MIFARE_AUTHENTICATION = -2008;
		public const int E_BAC_FAILED = -2009;
		public const int E_SM_FAILED = -2010;

		private class Reader
		{
			public string Name;
			public bool Contactless;
			public Card Card;
		}

		private class Card
		{
			public JsonElement Json;
			public List<FTP_Template> Templates = new List<FTP_Template>();
			public int MaxFailedMatch;
			public int RemainingMatches;
			public string PkiPin;
			public byte[][] MifareBlocks = new byte[64][];
			public byte[][] MifareKeysA = new byte[16][];
			public byte[][] MifareKeysB = new byte[16][];
			public Dictionary<string, Container> Containers = new Dictionary<string, Container>();
			public byte[] LastCryptogram;
			public byte[] Challenge;
			public byte[] SessionKey;
		}

		private class Container
		{
			public Dictionary<(byte, byte), byte[]> Keys = new Dictionary<(byte, byte), byte[]>();
			public Dictionary<byte, byte[]> Pins = new Dictionary<byte, byte[]>();
			public Dictionary<byte, DataFile> Files = new Dictionary<byte, DataFile>();
		}

		private class DataFile
		{
			public byte[] Data;
			public FAC ReadAC;
			public FAC UpdateAC;
			public bool ReadFrozen;
			public bool UpdateFrozen;
		}

		private class Handle
		{
			public Reader Reader;
			public bool Mifare;
			public byte[][] LoadedKeys = new byte[32][];
		}

		private static readonly List<Reader> readers = new List<Reader>();
		private static readonly Dictionary<uint, Handle> handles = new Dictionary<uint, Handle>();
		private static uint lastContext;
		private static uint lastHandle;

		// ---- Readers and connection ----

		public static uint EstablishContext()
		{
			string path = Environment.GetEnvironmentVariable(CardFileVariable);
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
				throw new MiddlewareException("No PC/SC service: set " + CardFileVariable + " to the card file.");
			readers.Clear();
			handles.Clear();
			using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
			{
				foreach (JsonElement reader in document.RootElement.GetProperty("readers").EnumerateArray())
				{
					readers.Add(new Reader
					{
						Name = reader.GetProperty("name").GetString(),
						Contactless = reader.TryGetProperty("contactless", out JsonElement c) && c.GetBoolean(),
						Card = reader.TryGetProperty("card", out JsonElement card) && card.ValueKind == JsonValueKind.Object ? LoadCard(card.Clone()) : null
					});
				}
			}
			return ++lastContext;
		}

		private static Card LoadCard(JsonElement json)
		{
			Card card = new Card { Json = json };
			if (json.TryGetProperty("fingerprints", out JsonElement prints))
			{
				foreach (JsonElement print in prints.EnumerateArray())
					card.Templates.Add(new FTP_Template { Format = FTP_TemplateType.ISO_19794, FingerIndex = print.GetProperty("finger_index").GetInt32(), Fingerprint = Hex(print.GetProperty("template").GetString()) });
			}
			card.MaxFailedMatch = card.RemainingMatches = json.TryGetProperty("max_failed_match", out JsonElement max) ? max.GetInt32() : 3;
			card.PkiPin = Text(card, "pki_pin");
			JsonElement mifare = json.TryGetProperty("mifare", out JsonElement m) ? m : default;
			for (int sector = 0; sector < 16; sector++)
			{
				card.MifareKeysA[sector] = Hex(MifareValue(mifare, "key_a") ?? "FFFFFFFFFFFF");
				card.MifareKeysB[sector] = Hex(MifareValue(mifare, "key_b") ?? "FFFFFFFFFFFF");
			}
			for (int block = 0; block < 64; block++)
				card.MifareBlocks[block] = new byte[16];
			if (mifare.ValueKind == JsonValueKind.Object && mifare.TryGetProperty("blocks", out JsonElement blocks))
			{
				foreach (JsonProperty block in blocks.EnumerateObject())
					card.MifareBlocks[int.Parse(block.Name)] = Hex(block.Value.GetString());
			}
			return card;
		}

		private static string MifareValue(JsonElement mifare, string name)
		{
			return mifare.ValueKind == JsonValueKind.Object && mifare.TryGetProperty(name, out JsonElement value) ? value.GetString() : null;
		}

		public static int CloseContext(uint context)
		{
			if (context == 0 || context != lastContext)
				return E_NO_CONTEXT;
			handles.Clear();
			lastContext = 0;
			return 0;
		}

		public static string[] ListReaders(uint context)
		{
			if (context == 0 || context != lastContext)
				throw new MiddlewareException(E_NO_CONTEXT);
			return readers.Select(r => r.Name).ToArray();
		}

		/// <summary>
		/// Returns a new card handle, or zero when the reader is unknown or holds no card.
		/// </summary>
		public static uint Connect(uint context, string readerName)
		{
			Reader reader = readers.FirstOrDefault(r => r.Name == readerName);
			if (context != lastContext || reader == null || reader.Card == null)
				return 0;
			handles[++lastHandle] = new Handle { Reader = reader };
			return lastHandle;
		}

		public static int Disconnect(uint cardHandle)
		{
			if (!handles.Remove(cardHandle))
				throw new MiddlewareException(E_INVALID_HANDLE);
			return 0;
		}

		public static int IsContactlessReader(uint cardHandle)
		{
			return handles.TryGetValue(cardHandle, out Handle handle) && handle.Reader.Contactless ? 1 : 0;
		}

		public static int GetATR(uint cardHandle, out byte[] atr)
		{
			atr = CardOf(cardHandle) == null ? null : Hex(Text(CardOf(cardHandle), "atr"));
			return atr == null ? E_INVALID_HANDLE : 0;
		}

		private static Card CardOf(uint cardHandle)
		{
			return handles.TryGetValue(cardHandle, out Handle handle) ? handle.Reader.Card : null;
		}

		private static string Text(Card card, string name)
		{
			return card.Json.TryGetProperty(name, out JsonElement value) ? value.ToString() : null;
		}

		// ---- Card information ----

		private static int ReadHex(uint cardHandle, string name, out byte[] value)
		{
			Card card = CardOf(cardHandle);
			string text = card == null ? null : Text(card, name);
			value = text == null ? null : Hex(text);
			return card == null ? E_INVALID_HANDLE : text == null ? ErrorCodes.E_NOT_SUPPORTED_IMPLEMENTATION : 0;
		}

		public static int GetCardSerialNumber(uint cardHandle, out byte[] value)
		{
			int ret = ReadHex(cardHandle, "card_serial", out value);
			if (ret == ErrorCodes.E_NOT_SUPPORTED_IMPLEMENTATION)
				throw new MiddlewareException(ret);
			return ret;
		}

		public static int GetChipSerialNumber(uint cardHandle, out byte[] value) { return ReadHex(cardHandle, "chip_serial", out value); }
		public static int GetIssuerSerialNumber(uint cardHandle, out byte[] value) { return ReadHex(cardHandle, "issuer_serial", out value); }
		public static int GetIssuerReferenceNumber(uint cardHandle, out byte[] value) { return ReadHex(cardHandle, "issuer_reference", out value); }
		public static int GetCPLC0101(uint cardHandle, out byte[] value) { return ReadHex(cardHandle, "cplc_0101", out value); }
		public static int GetCPLC9F7F(uint cardHandle, out byte[] value) { return ReadHex(cardHandle, "cplc_9f7f", out value); }
		public static int GetMOCSerialNumber(uint cardHandle, out byte[] value) { return ReadHex(cardHandle, "moc_serial", out value); }
		public static int GetMOCAlgorithmVersion(uint cardHandle, out byte[] value) { return ReadHex(cardHandle, "moc_algorithm_version", out value); }

		public static int GetMOCAppletState(uint cardHandle, out byte[] value)
		{
			Card card = CardOf(cardHandle);
			value = card == null ? null : new byte[] { (byte)(card.RemainingMatches > 0 ? 0x07 : 0x0F) };
			return card == null ? E_INVALID_HANDLE : 0;
		}

		public static int GetMaxFailedMatch(uint cardHandle, out byte[] value)
		{
			Card card = CardOf(cardHandle);
			value = card == null ? null : new byte[] { (byte)card.MaxFailedMatch };
			return card == null ? E_INVALID_HANDLE : 0;
		}

		public static int GetCardVersion(uint cardHandle, out int version)
		{
			Card card = CardOf(cardHandle);
			version = card == null ? 0 : int.Parse(Text(card, "card_version") ?? "1");
			return card == null ? E_INVALID_HANDLE : 0;
		}

		// ---- Mifare emulation ----

		public static uint MF1_SwitchToMifareEmulation(int readerID, uint context, uint cardHandle, string readerName)
		{
			if (!handles.TryGetValue(cardHandle, out Handle handle) || context != lastContext || handle.Reader.Name != readerName || !handle.Reader.Contactless)
				return 0;
			handles.Remove(cardHandle);
			handle.Mifare = true;
			handles[++lastHandle] = handle;
			return lastHandle;
		}

		public static int MF1_IsMifareEmulationActive(uint cardHandle)
		{
			return handles.TryGetValue(cardHandle, out Handle handle) && handle.Mifare ? 1 : 0;
		}

		public static int MF1_LoadKey(uint cardHandle, byte keyNum, byte[] key)
		{
			if (!handles.TryGetValue(cardHandle, out Handle handle) || !handle.Mifare)
				return E_INVALID_HANDLE;
			if (keyNum >= handle.LoadedKeys.Length || key == null || key.Length != 6)
				return E_OUT_OF_RANGE;
			handle.LoadedKeys[keyNum] = (byte[])key.Clone();
			return 0;
		}

		/// <summary>
		/// Authenticates the block's sector with a loaded key; keyType 0x60 is key A, 0x61 key B.
		/// </summary>
		private static int MifareAuthenticate(uint cardHandle, byte blockNum, byte keyNum, byte keyType, out Card card)
		{
			card = null;
			if (!handles.TryGetValue(cardHandle, out Handle handle) || !handle.Mifare)
				return E_INVALID_HANDLE;
			if (blockNum >= 64 || keyNum >= handle.LoadedKeys.Length)
				return E_OUT_OF_RANGE;
			// On a real Mifare Classic card, the access bits in each sector's trailer decide which
			// key may read or write which block. This stub never looks at access bits, so the
			// matching key A or key B opens every block of the sector.
			byte[] sectorKey = keyType == 0x61 ? handle.Reader.Card.MifareKeysB[blockNum / 4] : handle.Reader.Card.MifareKeysA[blockNum / 4];
			if (handle.LoadedKeys[keyNum] == null || !handle.LoadedKeys[keyNum].SequenceEqual(sectorKey))
				return E_MIFARE_AUTHENTICATION;
			card = handle.Reader.Card;
			return 0;
		}

		public static int MF1_ReadBinary(uint cardHandle, byte blockNum, byte keyNum, byte keyType, out byte[] data)
		{
			int ret = MifareAuthenticate(cardHandle, blockNum, keyNum, keyType, out Card card);
			data = ret == 0 ? (byte[])card.MifareBlocks[blockNum].Clone() : null;
			return ret;
		}

		public static int MF1_UpdateBinary(uint cardHandle, byte blockNum, byte keyNum, byte keyType, byte[] data)
		{
			int ret = MifareAuthenticate(cardHandle, blockNum, keyNum, keyType, out Card card);
			if (ret != 0)
				return ret;
			// Every fourth block is a sector trailer. A real Mifare Classic card stores key A, the
			// access bits and key B there, lets an authorised write change them, and always reads
			// key A back as zeros. This stub keeps the keys apart, refuses any write to a trailer,
			// and reads back whatever bytes the card file gave it, which are zeros by default.
			if (data == null || data.Length != 16 || blockNum % 4 == 3)
				return E_OUT_OF_RANGE;
			card.MifareBlocks[blockNum] = (byte[])data.Clone();
			return 0;
		}

		public static int MF1_UpdateKey(uint cardHandle, byte sectorNum, byte keyNum, byte keyType, byte[] authKey, byte[] key)
		{
			if (!handles.TryGetValue(cardHandle, out Handle handle) || !handle.Mifare)
				return E_INVALID_HANDLE;
			if (sectorNum >= 16 || key == null || key.Length != 6)
				return E_OUT_OF_RANGE;
			// Here a key changes once the current key of the same type is presented. A real card
			// changes keys only by a trailer write that its access bits allow.
			byte[][] keys = keyType == 0x61 ? handle.Reader.Card.MifareKeysB : handle.Reader.Card.MifareKeysA;
			if (authKey == null || !authKey.SequenceEqual(keys[sectorNum]))
				return E_MIFARE_AUTHENTICATION;
			keys[sectorNum] = (byte[])key.Clone();
			return 0;
		}

		// ---- Biometrics ----

		public static int GetMOCBiometricInformationTemplate(uint cardHandle, out BIT firstBit, out BIT secondBit)
		{
			Card card = CardOf(cardHandle);
			firstBit = card != null && card.Templates.Count > 0 ? new BIT { FingerIndex = card.Templates[0].FingerIndex, ReferenceDataQualifier = 0x91 } : null;
			secondBit = card != null && card.Templates.Count > 1 ? new BIT { FingerIndex = card.Templates[1].FingerIndex, ReferenceDataQualifier = 0x92 } : null;
			return card == null ? E_INVALID_HANDLE : 0;
		}

		/// <summary>
		/// The template of an image is its grey pixels, row by row.
		/// </summary>
		public static int ConvertImage(FTP_Image image, int formatType, out FTP_Template template)
		{
			template = image.Image == null || image.Image.Length == 0 ? null : new FTP_Template { Format = formatType, Fingerprint = (byte[])image.Image.Clone() };
			return template == null ? E_OUT_OF_RANGE : 0;
		}

		/// <summary>
		/// Reads an uncompressed 8-bit or 24-bit BMP into grey pixels, top row first.
		/// </summary>
		public static int ConvertBmpImage(byte[] bmp, int formatType, out FTP_Template template)
		{
			template = null;
			if (bmp.Length < 54 || bmp[0] != 'B' || bmp[1] != 'M')
				return E_OUT_OF_RANGE;
			int offset = BitConverter.ToInt32(bmp, 10), width = BitConverter.ToInt32(bmp, 18), height = BitConverter.ToInt32(bmp, 22), bits = BitConverter.ToInt16(bmp, 28);
			if (bits != 8 && bits != 24)
				return E_OUT_OF_RANGE;
			int rows = Math.Abs(height), stride = (width * bits / 8 + 3) & ~3;
			if (offset + rows * stride > bmp.Length)
				return E_OUT_OF_RANGE;
			byte[] pixels = new byte[width * rows];
			for (int y = 0; y < rows; y++)
			{
				int row = offset + (height > 0 ? rows - 1 - y : y) * stride;
				for (int x = 0; x < width; x++)
					pixels[y * width + x] = bits == 8 ? bmp[row + x] : (byte)((bmp[row + 3 * x] + bmp[row + 3 * x + 1] + bmp[row + 3 * x + 2]) / 3);
			}
			return ConvertImage(new FTP_Image { Width = width, Height = rows, Image = pixels }, formatType, out template);
		}

		/// <summary>
		/// 20000 times the share of equal bytes at equal positions.
		/// </summary>
		public static int Match(FTP_Template template1, FTP_Template template2)
		{
			if (template1?.Fingerprint == null || template2?.Fingerprint == null)
				throw new OffCardMatchingException("Both templates are needed for matching.");
			byte[] a = template1.Fingerprint, b = template2.Fingerprint;
			int length = Math.Max(a.Length, b.Length);
			int equal = Enumerable.Range(0, Math.Min(a.Length, b.Length)).Count(i => a[i] == b[i]);
			return length == 0 ? 0 : (int)(20000L * equal / length);
		}

		/// <summary>
		/// Matches against the card's template for the BIT: 0 on a match, else the tries left,
		/// and E_MOC_APPLICATION_BLOCKED once none are left.
		/// </summary>
		private static int MatchStored(Card card, int referenceDataQualifier, byte[] fingerprint)
		{
			int index = referenceDataQualifier - 0x91;
			if (index < 0 || index >= card.Templates.Count)
				return E_OUT_OF_RANGE;
			if (card.RemainingMatches == 0)
				return ErrorCodes.E_MOC_APPLICATION_BLOCKED;
			if (Match(card.Templates[index], new FTP_Template { Fingerprint = fingerprint }) >= 13000)
			{
				card.RemainingMatches = card.MaxFailedMatch;
				return 0;
			}
			return --card.RemainingMatches == 0 ? ErrorCodes.E_MOC_APPLICATION_BLOCKED : card.RemainingMatches;
		}

		public static long MatchOnCard(uint cardHandle, BIT bit, FTP_Template template)
		{
			Card card = CardOf(cardHandle);
			return card == null ? E_INVALID_HANDLE : MatchStored(card, bit.ReferenceDataQualifier, template.Fingerprint);
		}

		/// <summary>
		/// A card is genuine when it holds a secure messaging key.
		/// </summary>
		public static int IsCardGenuine(uint cardHandle)
		{
			Card card = CardOf(cardHandle);
			return card == null ? E_INVALID_HANDLE : Text(card, "secret_key") == null ? ErrorCodes.E_SM_CARD_NOT_GENUINE : 0;
		}

		public static int ReadFingerprints(uint cardHandle, out FTP_Template firstTemplate, out FTP_Template secondTemplate)
		{
			Card card = CardOf(cardHandle);
			firstTemplate = card != null && card.Templates.Count > 0 ? Copy(card.Templates[0]) : null;
			secondTemplate = card != null && card.Templates.Count > 1 ? Copy(card.Templates[1]) : null;
			return card == null ? E_INVALID_HANDLE : 0;
		}

		private static FTP_Template Copy(FTP_Template template)
		{
			return new FTP_Template { Format = template.Format, FingerIndex = template.FingerIndex, Fingerprint = (byte[])template.Fingerprint.Clone() };
		}

		/// <summary>
		/// The fingerprint file (PRM) in the layout FingerprintsParser reads: 30 { 80 01 01, A0 (42
		/// bytes: algorithm OID and card serial), A1 { signed data 70 { 66 { 53 card number },
		/// 65 { 53 national ID }, 7F61 { 02 01 count, 7F60 { 24-byte header with the finger at
		/// byte 15, 5F2E template } ... } }, 9E HMAC-SHA256 of the signed data } }.
		/// </summary>
		public static int ReadFingerprintsBinaryData(uint cardHandle, out byte[] binaryData)
		{
			Card card = CardOf(cardHandle);
			binaryData = null;
			if (card == null)
				return E_INVALID_HANDLE;
			byte[] group = new byte[] { 0x02, 0x01, (byte)card.Templates.Count };
			for (int i = 0; i < card.Templates.Count; i++)
			{
				byte[] header = { 0xA1, 0x12, 0x80, 0x02, 0x01, 0x01, 0x81, 0x01, 0x08, 0x87, 0x02, 0x01, 0x01, 0x82, 0x01, (byte)card.Templates[i].FingerIndex, 0x88, 0x02, 0x00, 0x07, 0x83, 0x02, 0x00, (byte)(0x91 + i) };
				group = group.Concat(Tlv(new byte[] { 0x7F, 0x60 }, header.Concat(Tlv(new byte[] { 0x5F, 0x2E }, card.Templates[i].Fingerprint)).ToArray())).ToArray();
			}
			byte[] signed = Tlv(new byte[] { 0x70 }, Ascii(0x66, Text(card, "card_number")).Concat(Ascii(0x65, Text(card, "national_id"))).Concat(Tlv(new byte[] { 0x7F, 0x61 }, group)).ToArray());
			byte[] signer = new byte[] { 0x06, 0x08, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x02, 0x09, 0x04, 0x1E }.Concat(Serial(card).Concat(new byte[30]).Take(30)).ToArray();
			byte[] content = new byte[] { 0x80, 0x01, 0x01 }.Concat(Tlv(new byte[] { 0xA0 }, signer)).Concat(Tlv(new byte[] { 0xA1 }, signed.Concat(Tlv(new byte[] { 0x9E }, Mac(SecretKey(card), "", 32, signed))).ToArray())).ToArray();
			binaryData = Tlv(new byte[] { 0x30 }, content);
			return 0;
		}

		/// <summary>
		/// Tag, length as 81 LL or, over 255, 82 HH LL, then the value.
		/// </summary>
		private static byte[] Tlv(byte[] tag, byte[] value)
		{
			byte[] length = value.Length > 255 ? new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length } : new byte[] { 0x81, (byte)value.Length };
			return tag.Concat(length).Concat(value).ToArray();
		}

		/// <summary>
		/// Tag, short length, then 53 with the short length and the ASCII text.
		/// </summary>
		private static byte[] Ascii(byte tag, string text)
		{
			byte[] value = Encoding.ASCII.GetBytes(text ?? "");
			return new byte[] { tag, (byte)(value.Length + 2), 0x53, (byte)value.Length }.Concat(value).ToArray();
		}

		/// <summary>
		/// Basic access on the contactless interface: card number, date of birth and expiry date
		/// must equal the card's.
		/// </summary>
		public static int ReadFingerprintsContactless(uint cardHandle, byte[] cardNumber, byte[] dateOfBirth, byte[] expiryDate, ref FTP_Template firstTemplate, ref FTP_Template secondTemplate)
		{
			return ReadFingerprintsContactlessWithMRZData(cardHandle, cardNumber.Concat(dateOfBirth).Concat(expiryDate).ToArray(), ref firstTemplate, ref secondTemplate);
		}

		public static int ReadFingerprintsContactlessWithMRZData(uint cardHandle, byte[] mrzData, ref FTP_Template firstTemplate, ref FTP_Template secondTemplate)
		{
			Card card = CardOf(cardHandle);
			if (card == null || IsContactlessReader(cardHandle) != 1)
				return E_INVALID_HANDLE;
			string expected = Text(card, "card_number") + Text(card, "date_of_birth") + Text(card, "expiry_date");
			if (Encoding.ASCII.GetString(mrzData) != expected)
				return E_BAC_FAILED;
			return ReadFingerprints(cardHandle, out firstTemplate, out secondTemplate);
		}

		// ---- Containers: Defense, HealthInsurance, SocialServices ----

		private static Container ContainerOf(uint cardHandle, string name)
		{
			Card card = CardOf(cardHandle);
			if (card == null)
				return null;
			if (!card.Containers.TryGetValue(name, out Container container))
				card.Containers[name] = container = new Container();
			return container;
		}

		private static int CreateKey(string name, uint cardHandle, byte keyFileID, byte keyNumber, byte[] keyValue)
		{
			Container container = ContainerOf(cardHandle, name);
			if (container == null)
				return E_INVALID_HANDLE;
			if (keyValue == null || keyValue.Length != 8)
				return E_OUT_OF_RANGE;
			container.Keys[(keyFileID, keyNumber)] = (byte[])keyValue.Clone();
			return 0;
		}

		private static int CreatePIN(string name, uint cardHandle, byte pinNumber, byte[] pinValue)
		{
			Container container = ContainerOf(cardHandle, name);
			if (container == null)
				return E_INVALID_HANDLE;
			if (pinValue == null || pinValue.Length != 8)
				return E_OUT_OF_RANGE;
			container.Pins[pinNumber] = (byte[])pinValue.Clone();
			return 0;
		}

		private static int CreateDataFile(string name, uint cardHandle, byte fileID, FAC readAC, FAC updateAC, int fileSize)
		{
			Container container = ContainerOf(cardHandle, name);
			if (container == null)
				return E_INVALID_HANDLE;
			if (fileSize <= 0 || readAC == null || updateAC == null)
				return E_OUT_OF_RANGE;
			container.Files[fileID] = new DataFile { Data = new byte[fileSize], ReadAC = readAC, UpdateAC = updateAC };
			return 0;
		}

		/// <summary>
		/// Checks a file's access condition against the PIN and key presented, and the range.
		/// </summary>
		private static int Access(Container container, byte fileID, bool update, byte pinNumber, byte[] pinValue, byte keyFileID, byte keyNumber, byte[] keyValue, int offset, int size, out DataFile file)
		{
			file = null;
			if (container == null)
				return E_INVALID_HANDLE;
			if (!container.Files.TryGetValue(fileID, out DataFile found))
				return E_FILE_NOT_FOUND;
			FAC ac = update ? found.UpdateAC : found.ReadAC;
			if (update ? found.UpdateFrozen : found.ReadFrozen)
				return E_ACCESS_DENIED;
			if (pinNumber != ac.PinNumber || !container.Pins.TryGetValue(pinNumber, out byte[] pin) || pinValue == null || !pin.SequenceEqual(pinValue))
				return E_WRONG_PIN;
			if (keyFileID != ac.KeyFileID || keyNumber != ac.KeyNumber || !container.Keys.TryGetValue((keyFileID, keyNumber), out byte[] key) || keyValue == null || !key.SequenceEqual(keyValue))
				return E_WRONG_KEY;
			if (offset < 0 || size < 0 || offset + size > found.Data.Length)
				return E_OUT_OF_RANGE;
			file = found;
			return 0;
		}

		private static int UpdateBinary(string name, uint cardHandle, byte fileID, byte pinNumber, byte[] pinValue, byte keyFileID, byte keyNumber, byte[] keyValue, int offset, byte[] data)
		{
			int ret = Access(ContainerOf(cardHandle, name), fileID, true, pinNumber, pinValue, keyFileID, keyNumber, keyValue, offset, data?.Length ?? -1, out DataFile file);
			if (ret == 0)
				data.CopyTo(file.Data, offset);
			return ret;
		}

		private static int ReadBinary(string name, uint cardHandle, byte fileID, byte pinNumber, byte[] pinValue, byte keyFileID, byte keyNumber, byte[] keyValue, int offset, int size, out byte[] data)
		{
			int ret = Access(ContainerOf(cardHandle, name), fileID, false, pinNumber, pinValue, keyFileID, keyNumber, keyValue, offset, size, out DataFile file);
			data = ret == 0 ? file.Data.Skip(offset).Take(size).ToArray() : null;
			return ret;
		}

		private static int FreezeAccessConditions(string name, uint cardHandle, byte fileID, bool lockUpdate, bool lockRead)
		{
			Container container = ContainerOf(cardHandle, name);
			if (container == null)
				return E_INVALID_HANDLE;
			if (!container.Files.TryGetValue(fileID, out DataFile file))
				return E_FILE_NOT_FOUND;
			file.UpdateFrozen |= lockUpdate;
			file.ReadFrozen |= lockRead;
			return 0;
		}

		public static int DefenseCreateKey(uint h, byte keyFileID, byte keyNumber, byte[] keyValue) { return CreateKey("Defense", h, keyFileID, keyNumber, keyValue); }
		public static int DefenseCreatePIN(uint h, byte pinNumber, byte[] pinValue) { return CreatePIN("Defense", h, pinNumber, pinValue); }
		public static int DefenseCreateDataFile(uint h, byte fileID, FAC readAC, FAC updateAC, int fileSize) { return CreateDataFile("Defense", h, fileID, readAC, updateAC, fileSize); }
		public static int DefenseUpdateBinary(uint h, byte fileID, byte pinNumber, byte[] pinValue, byte keyFileID, byte keyNumber, byte[] keyValue, int offset, byte[] data) { return UpdateBinary("Defense", h, fileID, pinNumber, pinValue, keyFileID, keyNumber, keyValue, offset, data); }
		public static int DefenseReadBinary(uint h, byte fileID, byte pinNumber, byte[] pinValue, byte keyFileID, byte keyNumber, byte[] keyValue, int offset, int size, out byte[] data) { return ReadBinary("Defense", h, fileID, pinNumber, pinValue, keyFileID, keyNumber, keyValue, offset, size, out data); }
		public static int DefenseFreezeAccessConditions(uint h, byte fileID, bool lockUpdate, bool lockRead) { return FreezeAccessConditions("Defense", h, fileID, lockUpdate, lockRead); }
		public static int HealthInsuranceCreateKey(uint h, byte keyFileID, byte keyNumber, byte[] keyValue) { return CreateKey("HealthInsurance", h, keyFileID, keyNumber, keyValue); }
		public static int HealthInsuranceCreatePIN(uint h, byte pinNumber, byte[] pinValue) { return CreatePIN("HealthInsurance", h, pinNumber, pinValue); }
		public static int HealthInsuranceCreateDataFile(uint h, byte fileID, FAC readAC, FAC updateAC, int fileSize) { return CreateDataFile("HealthInsurance", h, fileID, readAC, updateAC, fileSize); }
		public static int HealthInsuranceUpdateBinary(uint h, byte fileID, byte pinNumber, byte[] pinValue, byte keyFileID, byte keyNumber, byte[] keyValue, int offset, byte[] data) { return UpdateBinary("HealthInsurance", h, fileID, pinNumber, pinValue, keyFileID, keyNumber, keyValue, offset, data); }
		public static int HealthInsuranceReadBinary(uint h, byte fileID, byte pinNumber, byte[] pinValue, byte keyFileID, byte keyNumber, byte[] keyValue, int offset, int size, out byte[] data) { return ReadBinary("HealthInsurance", h, fileID, pinNumber, pinValue, keyFileID, keyNumber, keyValue, offset, size, out data); }
		public static int HealthInsuranceFreezeAccessConditions(uint h, byte fileID, bool lockUpdate, bool lockRead) { return FreezeAccessConditions("HealthInsurance", h, fileID, lockUpdate, lockRead); }
		public static int SocialServicesCreateKey(uint h, byte keyFileID, byte keyNumber, byte[] keyValue) { return CreateKey("SocialServices", h, keyFileID, keyNumber, keyValue); }
		public static int SocialServicesCreatePIN(uint h, byte pinNumber, byte[] pinValue) { return CreatePIN("SocialServices", h, pinNumber, pinValue); }
		public static int SocialServicesCreateDataFile(uint h, byte fileID, FAC readAC, FAC updateAC, int fileSize) { return CreateDataFile("SocialServices", h, fileID, readAC, updateAC, fileSize); }
		public static int SocialServicesUpdateBinary(uint h, byte fileID, byte pinNumber, byte[] pinValue, byte keyFileID, byte keyNumber, byte[] keyValue, int offset, byte[] data) { return UpdateBinary("SocialServices", h, fileID, pinNumber, pinValue, keyFileID, keyNumber, keyValue, offset, data); }
		public static int SocialServicesReadBinary(uint h, byte fileID, byte pinNumber, byte[] pinValue, byte keyFileID, byte keyNumber, byte[] keyValue, int offset, int size, out byte[] data) { return ReadBinary("SocialServices", h, fileID, pinNumber, pinValue, keyFileID, keyNumber, keyValue, offset, size, out data); }
		public static int SocialServicesFreezeAccessConditions(uint h, byte fileID, bool lockUpdate, bool lockRead) { return FreezeAccessConditions("SocialServices", h, fileID, lockUpdate, lockRead); }

		// ---- Secure messaging (ID application, MOC and PKI applets) ----

		private static byte[] Mac(byte[] key, string label, int length, params byte[][] parts)
		{
			byte[] data = Encoding.ASCII.GetBytes(label).Concat(parts.SelectMany(p => p ?? new byte[0])).ToArray();
			return HMACSHA256.HashData(key, data).Take(length).ToArray();
		}

		private static byte[] SecretKey(Card card)
		{
			return Hex(Text(card, "secret_key") ?? "");
		}

		private static byte[] Serial(Card card)
		{
			return Hex(Text(card, "card_serial"));
		}

		public static int GenerateCardCryptogram(uint cardHandle, byte[] challenge, out byte[] cryptogram)
		{
			Card card = CardOf(cardHandle);
			cryptogram = card == null ? null : card.LastCryptogram = Mac(SecretKey(card), "CC", 12, challenge);
			return card == null ? E_INVALID_HANDLE : 0;
		}

		public static int VerifyCipheredPIN(uint cardHandle, byte[] cipheredPin)
		{
			Card card = CardOf(cardHandle);
			if (card == null || card.LastCryptogram == null)
				return E_INVALID_HANDLE;
			byte[] expected = Mac(SecretKey(card), "PIN", 10, Serial(card), card.LastCryptogram);
			card.LastCryptogram = null;
			return expected.SequenceEqual(cipheredPin) ? 0 : ErrorCodes.E_SM_CARD_NOT_GENUINE;
		}

		public static int InternalAuthenticate(uint cardHandle, byte[] challenge, out byte[] crycks)
		{
			Card card = CardOf(cardHandle);
			crycks = card == null ? null : Mac(SecretKey(card), "IA", 4, challenge);
			return card == null ? E_INVALID_HANDLE : 0;
		}

		private static int GetChallenge(uint cardHandle, out byte[] challenge)
		{
			Card card = CardOf(cardHandle);
			challenge = card == null ? null : card.Challenge = RandomNumberGenerator.GetBytes(8);
			if (card != null)
				card.SessionKey = null;
			return card == null ? E_INVALID_HANDLE : 0;
		}

		/// <summary>
		/// Checks the server's cryptogram over the serial, the challenge and the applet serial,
		/// answers the card's cryptogram and opens a session.
		/// </summary>
		private static int MutualAuthentication(uint cardHandle, string prefix, byte[] serial, byte[] appletSerial, byte[] serverCryptogram, out byte[] cardCryptogram)
		{
			cardCryptogram = null;
			Card card = CardOf(cardHandle);
			if (card == null || card.Challenge == null)
				return E_INVALID_HANDLE;
			byte[] key = SecretKey(card);
			if (!Mac(key, prefix + "A", 16, serial, card.Challenge, appletSerial).SequenceEqual(serverCryptogram))
				return ErrorCodes.E_SM_CARD_NOT_GENUINE;
			cardCryptogram = Mac(key, prefix + "C", 16, card.Challenge);
			card.SessionKey = Mac(key, prefix + "S", 32, card.Challenge);
			return 0;
		}

		/// <summary>
		/// Opens a secure messaging command (header, 2 length bytes, data, 8-byte MAC) and gives
		/// its header and data, or null when the MAC is wrong or no session is open.
		/// </summary>
		private static byte[] OpenCommand(Card card, byte[] command, int headerLength, out byte[] data)
		{
			data = null;
			if (card.SessionKey == null || command == null || command.Length < headerLength + 8)
				return null;
			byte[] body = command.Take(command.Length - 8).ToArray();
			if (!Mac(card.SessionKey, "CMD", 8, body).SequenceEqual(command.Skip(body.Length)))
				return null;
			data = body.Skip(headerLength).ToArray();
			return body.Take(headerLength).ToArray();
		}

		public static int MOC_GetChallenge(uint cardHandle, out byte[] challenge) { return GetChallenge(cardHandle, out challenge); }

		public static int MOC_MutualAuthentication(uint cardHandle, byte[] smCryptogram, out byte[] cardCryptogram)
		{
			Card card = CardOf(cardHandle);
			cardCryptogram = null;
			return card == null ? E_INVALID_HANDLE : MutualAuthentication(cardHandle, "M", Serial(card), Hex(Text(card, "moc_serial")), smCryptogram, out cardCryptogram);
		}

		/// <summary>
		/// VERIFY under secure messaging: the data is the 7F2E template that
		/// FTP_Template.PrepareDataForOncardMatching builds.
		/// </summary>
		public static int MOC_Verify(uint cardHandle, byte[] cipheredMatchData)
		{
			Card card = CardOf(cardHandle);
			if (card == null)
				return E_INVALID_HANDLE;
			byte[] header = OpenCommand(card, cipheredMatchData, 6, out byte[] data);
			if (header == null)
				return E_SM_FAILED;
			int position = 2;
			int length = TlvLength(data, ref position);
			position++;
			length = TlvLength(data, ref position);
			return MatchStored(card, header[3], data.Skip(position).Take(length).ToArray());
		}

		private static int TlvLength(byte[] data, ref int position)
		{
			int first = data[position++];
			if (first < 0x80)
				return first;
			int length = 0;
			for (int i = 0; i < (first & 0x7F); i++)
				length = (length << 8) | data[position++];
			return length;
		}

		public static int PKI_GetSerialNumber(uint cardHandle, out byte[] serial) { return ReadHex(cardHandle, "pki_serial", out serial); }
		public static int PKI_GetChallenge(uint cardHandle, out byte[] challenge) { return GetChallenge(cardHandle, out challenge); }

		public static int PKI_MutualAuthentication(uint cardHandle, byte[] cryptogram, out byte[] cardCryptogram)
		{
			Card card = CardOf(cardHandle);
			cardCryptogram = null;
			if (card == null)
				return E_INVALID_HANDLE;
			GetCardVersion(cardHandle, out int version);
			byte[] mainSerial = Hex(Text(card, "pki_serial"));
			return MutualAuthentication(cardHandle, "P", version == 1 ? Serial(card) : mainSerial.Take(8).ToArray(), mainSerial, cryptogram, out cardCryptogram);
		}

		/// <summary>
		/// The PIN's bytes padded with FF to 8 bytes.
		/// </summary>
		public static int PKI_EncodePIN(byte[] pin, out byte[] pinEncoded)
		{
			pinEncoded = pin == null || pin.Length == 0 || pin.Length > 8 ? null : pin.Concat(Enumerable.Repeat((byte)0xFF, 8 - pin.Length)).ToArray();
			return pinEncoded == null ? E_OUT_OF_RANGE : 0;
		}

		/// <summary>
		/// Runs a VERIFY (INS 20) or RESET RETRY COUNTER (INS 2C) on the PKI PIN.
		/// </summary>
		public static int PKI_SendSMCommand(uint cardHandle, byte[] cipheredCommand)
		{
			Card card = CardOf(cardHandle);
			if (card == null)
				return E_INVALID_HANDLE;
			byte[] header = OpenCommand(card, cipheredCommand, 4, out byte[] data);
			if (header == null)
				return E_SM_FAILED;
			if (header[1] == 0x2C)
			{
				card.PkiPin = Encoding.ASCII.GetString(data.TakeWhile(b => b != 0xFF).ToArray());
				return 0;
			}
			PKI_EncodePIN(Encoding.ASCII.GetBytes(card.PkiPin ?? ""), out byte[] expected);
			return header[1] == 0x20 && expected != null && data.Skip(1).SequenceEqual(expected) ? 0 : E_WRONG_PIN;
		}

		private static byte[] Hex(string hex)
		{
			return hex == null ? null : Convert.FromHexString(hex.Replace(" ", ""));
		}
	}
}
