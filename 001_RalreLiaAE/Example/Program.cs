/*
 * Runs the card library's jobs end to end from the console. It first publishes the absolute path
 * of a JSON card file in an environment variable, then discovers the readers and picks the ID card
 * reader. The biometrics, Mifare, container, secure messaging and OCSP jobs run on it in turn, and
 * the readers are disconnected at the end. The template captured in Biometrics is handed to
 * SecureMessaging, so that order must hold. Calls wrapped in Try print either their result or
 * their exception's type and message, so a throw there does not stop the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using RalreLia.AE;
using RalreLia.AE.Biometrics;
using RalreLia.AE.Containers;
using RalreLia.AE.Exceptions;
using RalreLia.AE.Mifare;
using RalreLia.AE.PKI;
using RalreLia.AE.ReadersMgt;
using RalreLia.AE.SM.Client;
using RalreLia.AE.Utils;

namespace RalreLia.AE.Example
{
	/// <summary>
	/// Runs each job of the library once against the card stand-in described by the JSON file
	/// given as the first argument, and prints the results.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			// Without an argument the file is card.json, resolved against the current directory;
			// SecureMessaging reads the same path again for the key.
			string cardFile = Path.GetFullPath(args.Length > 0 ? args[0] : "card.json");
			// Set before ReaderManagement is created below.
			Environment.SetEnvironmentVariable(IDCardWrapper.CardFileVariable, cardFile);

			ReaderManagement management = new ReaderManagement();
			management.DiscoverReaders();
			// IsContactless is only asked of a reader that IsConnected reports as connected.
			foreach (PCSCReader r in management.Readers)
				Console.WriteLine("Reader: " + r.ReaderName + ", status " + r.Status + ", type " + new CardTypeEnum(r.Type).ToString() + ", ATR " + Utils.Utils.ByteArrayToHex(r.ATR) + (r.IsConnected() ? ", contactless " + r.IsContactless() : ""));

			PCSCReader reader = management.SelectIDCardReader();
			// The same reader is looked up again by its name and by its ATR, and each result's
			// name is printed.
			Console.WriteLine("Selected by type: " + reader.ReaderName + ", by name: " + management.SelectReaderByName(reader.ReaderName).ReaderName + ", by ATR: " + management.SelectReaderByATR(reader.ATR).ReaderName);

			CardInfo info = reader.GetCardInfo();
			Console.WriteLine("Card serial " + Hex(info.GetCardSerialNumber()) + ", chip serial " + Hex(info.GetChipSerialNumber()) + ", issuer serial " + Hex(info.GetIssuerSerialNumber()) + ", issuer reference " + Hex(info.GetIssuerReferenceNumber()));
			Console.WriteLine("CPLC 0101 " + Hex(info.GetCPLC0101()) + ", CPLC 9F7F " + Hex(info.GetCPLC9F7F()) + ", card version " + info.GetCardVersion());
			Console.WriteLine("MOC serial " + Hex(info.GetMOCSerialNumber()) + ", state " + Hex(info.GetMOCAppletState()) + ", max failed match " + Hex(info.GetMaxFailedMatch()) + ", algorithm " + Hex(info.GetMOCAlgorithmVersion()));

			// Reused by SecureMessaging for its secure on-card and off-card matches.
			FTP_Template captured = Biometrics(reader);
			Mifare(management);
			Containers(reader);
			SecureMessaging(reader, cardFile, captured);
			Ocsp();

			// The first reader that reports no connected card, if any, gets GetCardInfo inside
			// Try; when every reader is connected this step is skipped.
			PCSCReader empty = management.Readers.FirstOrDefault(r => !r.IsConnected());
			if (empty != null)
				Try("Card info from " + empty.ReaderName + " (no card)", () => Hex(empty.GetCardInfo().GetCardSerialNumber()));

			// Readers are disconnected before the context is closed.
			management.DisconnectAllReaders();
			management.CloseContext();
			Console.WriteLine("Readers disconnected, context closed.");
		}

		/// <summary>
		/// Reads the card's templates, "captures" the first finger as a BMP (the stand-in has no
		/// sensor) and matches it off card and on card.
		/// </summary>
		static FTP_Template Biometrics(PCSCReader reader)
		{
			BiometricFacade biometrics = reader.GetBiometricFacade();
			// Called before FirstBit and SecondBit are read.
			biometrics.ReadBiometricInfoTemplates();
			Console.WriteLine("BITs: finger " + biometrics.FirstBit.FingerIndex + " and " + biometrics.SecondBit.FingerIndex);
			biometrics.ReadFingerprints();
			Console.WriteLine("Templates read: finger " + biometrics.FirstTemplate.FingerIndex + " (" + biometrics.FirstTemplate.Fingerprint.Length + " bytes), finger " + biometrics.SecondTemplate.FingerIndex);
			FingerprintsParser parser = new FingerprintsParser();
			parser.parse(biometrics.ReadFingerprintsBinaryData());
			Console.WriteLine("Fingerprint file: finger " + parser.getFirstTemplate().FingerIndex + " and " + parser.getSecondTemplate().FingerIndex + ", card number " + parser.getCardNumber() + ", national ID " + parser.getNationalId());
			// The first stored template's bytes become the pixels of a one-row BMP, which is
			// converted into an ISO 19794 template for that same finger.
			FTP_Template captured = biometrics.ConvertBmpImage(Bmp(biometrics.FirstTemplate.Fingerprint), biometrics.FirstTemplate.FingerIndex, FTP_TemplateType.ISO_19794);
			Console.WriteLine("Off-card match score: " + biometrics.MatchOffCard(captured));
			Console.WriteLine("On-card match: " + biometrics.MatchOnCard(biometrics.FirstBit, captured));
			// The capture of the first finger is matched against the second BIT; Try prints the
			// outcome.
			Try("On-card match of the other finger", () => biometrics.MatchOnCard(biometrics.SecondBit, captured));
			return captured;
		}

		/// <summary>
		/// An 8-bit grey BMP, one row, whose pixels are the given bytes.
		/// </summary>
		public static byte[] Bmp(byte[] pixels)
		{
			// Rows are padded to a multiple of 4, so 10 pixels give (13 & ~3) = 12 bytes. Pixels
			// start at 1078: a 14-byte file header, a 40-byte info header and 256 four-byte
			// palette entries. The file is therefore 1090 bytes long.
			int stride = (pixels.Length + 3) & ~3, offset = 54 + 1024;
			byte[] bmp = new byte[offset + stride];
			bmp[0] = (byte)'B';
			bmp[1] = (byte)'M';
			// File size at offset 2 and pixel data offset at 10.
			BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
			BitConverter.GetBytes(offset).CopyTo(bmp, 10);
			// Info header: size 40, width equal to the pixel count, height 1, one plane, 8 bits
			// per pixel. The other fields stay zero, which means no compression.
			BitConverter.GetBytes(40).CopyTo(bmp, 14);
			BitConverter.GetBytes(pixels.Length).CopyTo(bmp, 18);
			BitConverter.GetBytes(1).CopyTo(bmp, 22);
			BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
			BitConverter.GetBytes((short)8).CopyTo(bmp, 28);
			// Palette entry i sets blue, green and red to i, so pixel value i is grey level i; the
			// fourth byte stays zero.
			for (int i = 0; i < 256; i++)
				bmp[54 + 4 * i] = bmp[55 + 4 * i] = bmp[56 + 4 * i] = (byte)i;
			// The padding bytes after the pixels stay zero.
			pixels.CopyTo(bmp, offset);
			return bmp;
		}

		static void Mifare(ReaderManagement management)
		{
			PCSCReader contactless = management.SelectIDCardContactlessReader();
			// Without a contactless ID card reader the whole step is skipped.
			if (contactless == null)
				return;
			// The reader's position in Readers is passed as the index argument.
			MifareFacade mifare = contactless.SwitchToMifareEmulation(Array.IndexOf(management.Readers, contactless));
			mifare.LoadKey(0, Convert.FromHexString("A0A1A2A3A4A5"));
			Console.WriteLine("Mifare block 4: " + Hex(mifare.ReadBinary(4, 0, 0x60)));
			// Block 4 is read, overwritten with bytes 0 to 15 and read again, so both contents
			// print.
			mifare.UpdateBinary(4, 0, 0x60, Enumerable.Range(0, 16).Select(i => (byte)i).ToArray());
			Console.WriteLine("Mifare block 4 after update: " + Hex(mifare.ReadBinary(4, 0, 0x60)));
			// A different key goes to slot 1, and the next read passes 1 where the earlier reads
			// passed 0.
			mifare.LoadKey(1, new byte[6]);
			Try("Mifare read with a wrong key", () => Hex(mifare.ReadBinary(4, 1, 0x60)));
		}

		static void Containers(PCSCReader reader)
		{
			byte[] key = Convert.FromHexString("0102030405060708"), pin = Utils.Utils.StringToByteArray("12345678");
			// The same condition (PIN 1, key file 0x01, key 1) is passed twice to CreateDataFile.
			FAC ac = new FAC(1, 0x01, 1);
			// dynamic lets the three container types, which share no shown base type, take the
			// same calls. They bind at run time, so a missing or mismatched method fails only when
			// it is reached.
			foreach (dynamic container in new object[] { new DefenseContainer(reader), new HealthInsuranceContainer(reader), new SocialServicesContainer(reader) })
			{
				string name = container.GetType().Name;
				container.CreateKey((byte)0x01, (byte)1, key);
				container.CreatePin((byte)1, pin);
				container.CreateDataFile((byte)0x10, ac, ac, 16);
				// The first seven characters of the type name go to offset 0 of file 0x10. Each
				// name here is longer than seven characters, so Substring cannot throw.
				container.UpdateData((byte)0x10, (byte)1, pin, (byte)0x01, (byte)1, key, 0, Utils.Utils.StringToByteArray(name.Substring(0, 7)));
				byte[] data = container.ReadData((byte)0x10, (byte)1, pin, (byte)0x01, (byte)1, key, 0, 7);
				Console.WriteLine(name + " data: " + System.Text.Encoding.ASCII.GetString(data));
				// Same read with a different PIN; Try prints the outcome.
				Try(name + " read with a wrong PIN", () => Hex(container.ReadData((byte)0x10, (byte)1, Utils.Utils.StringToByteArray("00000000"), (byte)0x01, (byte)1, key, 0, 7)));
				container.FreezeAccessConditions((byte)0x10, true, false);
				// Without the Action cast the lambda would bind to the Func<object> overload, and
				// a value would be asked of UpdateData at run time.
				Try(name + " update after freeze", (Action)(() => container.UpdateData((byte)0x10, (byte)1, pin, (byte)0x01, (byte)1, key, 0, new byte[1])));
			}
		}

		static void SecureMessaging(PCSCReader reader, string cardFile, FTP_Template captured)
		{
			byte[] secret;
			// The hex secret_key of the first reader's card in the JSON file keys the server
			// helper; the document is disposed once the string has been copied out.
			using (JsonDocument card = JsonDocument.Parse(File.ReadAllText(cardFile)))
				secret = Convert.FromHexString(card.RootElement.GetProperty("readers")[0].GetProperty("card").GetProperty("secret_key").GetString());
			SecureMessagingActions actions = new SecureMessagingActions(reader);
			var server = new SecureMessagingServer.SecureMessagingServer(secret);
			BiometricFacade biometrics = reader.GetBiometricFacade();
			Console.WriteLine("Card genuine: " + actions.IsCardGenuine(server));
			Console.WriteLine("Card genuine (internal authenticate): " + actions.IsCardGenuineEx(server));
			Console.WriteLine("Secure on-card match: " + actions.MatchOnCard(server, biometrics.FirstBit, captured));
			Console.WriteLine("Secure off-card match score: " + actions.MatchOffCard(server, captured));
			Console.WriteLine("PKI PIN 1234: " + actions.PkiAuthenticate(server, "1234"));
			// After the PIN is reset to 5678, the old PIN 1234 is tried again inside Try.
			Console.WriteLine("PKI PIN reset to 5678: " + actions.PkiResetPIN(server, "5678"));
			Try("PKI PIN 1234 after reset", () => actions.PkiAuthenticate(server, "1234"));
			// A second server with another 32-byte key; Try prints the outcome.
			Try("Card genuine with another server key", () => actions.IsCardGenuine(new SecureMessagingServer.SecureMessagingServer(new byte[32])));
		}

		static void Ocsp()
		{
			// The responder is disposed when the block ends.
			using (var responder = new OcspResponder.OcspResponder())
			{
				// The CA certificate's encoded bytes become an X509Certificate2 for the validator.
				var ca = new System.Security.Cryptography.X509Certificates.X509Certificate2(responder.CaCertificate.GetEncoded());
				foreach (var certificate in new[] { responder.GoodCertificate, responder.RevokedCertificate })
				{
					// The serial goes to the validator as a base-16 string.
					string serial = certificate.SerialNumber.ToString(16);
					string result;
					try
					{
						result = OCSPCertificateValidator.ValidateCertificateOCSP(responder.Url, serial, ca) ? "valid" : "not valid";
					}
					catch (Exception e)
					{
						// A throw prints as not valid with its message, so the next certificate is
						// still checked.
						result = "not valid (" + e.Message + ")";
					}
					Console.WriteLine("OCSP " + certificate.SubjectDN + " serial " + serial + ": " + result);
				}
			}
		}

		static string Hex(byte[] data)
		{
			// Returns null for null input.
			return Utils.Utils.ByteArrayToHex(data);
		}

		static void Try(string job, Func<object> action)
		{
			try
			{
				// A null result prints as nothing after the colon, because concatenation turns
				// null into an empty string.
				Console.WriteLine(job + ": " + action());
			}
			catch (Exception e)
			{
				Console.WriteLine(job + ": " + e.GetType().Name + " - " + e.Message);
			}
		}

		static void Try(string job, Action action)
		{
			// Reports "done" when the action returns without a throw.
			Try(job, () => { action(); return "done"; });
		}
	}
}
