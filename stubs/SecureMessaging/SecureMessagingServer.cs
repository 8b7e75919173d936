// Stand-in for the secure-messaging server that a library caller implements
// SecureMessagingInterface against. It shares the card's secret key and computes the same
// HMAC-SHA256 cryptograms as the card stand-in (stubs/IDCardWrapper); members the library never
// calls throw NotSupportedException.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RalreLia.AE.Biometrics;
using RalreLia.AE.SM.Client;

namespace SecureMessagingServer
{
	public class SecureMessagingServer : SecureMessagingInterface
	{
		private readonly byte[] key;
		private byte[] challenge;
		private byte[] cardChallenge;
		private string prefix;
		private byte[] sessionKey;

		public SecureMessagingServer(byte[] key)
		{
			this.key = key;
		}

		private static byte[] Mac(byte[] key, string label, int length, params byte[][] parts)
		{
			byte[] data = Encoding.ASCII.GetBytes(label).Concat(parts.SelectMany(p => p ?? new byte[0])).ToArray();
			return HMACSHA256.HashData(key, data).Take(length).ToArray();
		}

		public byte[] GenerateChallenge()
		{
			return challenge = RandomNumberGenerator.GetBytes(8);
		}

		public byte[] GenerateCipheredPIN(byte[] CSN, byte[] CardCryptogram)
		{
			return Mac(key, "PIN", 10, CSN, CardCryptogram);
		}

		public string CheckCardStatus(byte[] CSN, byte[] Crycks)
		{
			return challenge != null && Mac(key, "IA", 4, challenge).SequenceEqual(Crycks) ? "SUCCESS" : "NOT_GENUINE";
		}

		private byte[] MutualAuthentication(string prefix, byte[] CSN, byte[] RNDICC, byte[] SNICC)
		{
			this.prefix = prefix;
			cardChallenge = RNDICC;
			return Mac(key, prefix + "A", 16, CSN, RNDICC, SNICC);
		}

		/// <summary>
		/// Checks the card's cryptogram and derives the session key; gives null on a mismatch.
		/// </summary>
		private byte[] GenerateSessionKeys(byte[] CardCryptogram)
		{
			if (cardChallenge == null || !Mac(key, prefix + "C", 16, cardChallenge).SequenceEqual(CardCryptogram))
				return null;
			sessionKey = Mac(key, prefix + "S", 32, cardChallenge);
			return Mac(sessionKey, "KCV", 4);
		}

		private byte[] Wrap(byte[] command)
		{
			return sessionKey == null ? null : command.Concat(Mac(sessionKey, "CMD", 8, command)).ToArray();
		}

		public byte[] MocMutualAuthentication(byte[] CSN, byte[] RNDICC, byte[] SNICC) { return MutualAuthentication("M", CSN, RNDICC, SNICC); }
		public byte[] MocGenerateSessionKeys(byte[] CardCryptogram) { return GenerateSessionKeys(CardCryptogram) ?? Encoding.ASCII.GetBytes("-1"); }

		public byte[] MocBuildSMCommand(byte[] APDU_Command, byte[] APDU_Data, int SM_Command_Case)
		{
			return Wrap(APDU_Command.Concat(new[] { (byte)(APDU_Data.Length >> 8), (byte)APDU_Data.Length }).Concat(APDU_Data).ToArray());
		}

		public byte[] PkiMutualAuthentication(byte[] CSN, byte[] RNDICC, byte[] SNICC) { return MutualAuthentication("P", CSN, RNDICC, SNICC); }
		public byte[] PkiGenerateSessionKeys(byte[] CardCryptogram) { return GenerateSessionKeys(CardCryptogram); }
		public byte[] PkiBuildSMCommand(byte[] APDU_Command) { return Wrap(APDU_Command); }
		public byte[] PkiBuildSMResetCommand(byte[] APDU_Command, byte[] NewPIN) { return Wrap(APDU_Command.Concat(NewPIN).ToArray()); }

		public long CloseSMContexts()
		{
			challenge = cardChallenge = sessionKey = null;
			return 0;
		}

		public byte[] VerifyMac(byte[] CardResponse) { throw new NotSupportedException(); }
		public string CompleteAuthentication(byte[] signature, byte[] certificate) { throw new NotSupportedException(); }
		public string CompleteAuthenticationWithSPChallenge(byte[] signature, byte[] certificate, byte[] spChallenge) { throw new NotSupportedException(); }
		public string MatchOnServer(byte[] fingerprintsBinaryData, FTP_Image capturedImage) { throw new NotSupportedException(); }
		public byte[] GenerateFamilyBookCipheredPIN(byte[] CSN, byte[] CardCryptogram) { throw new NotSupportedException(); }
	}
}
