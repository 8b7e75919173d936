/*
 * Declares the secure messaging operations that an application implements for the client. These
 * include building session keys, MACs and wrapped commands, mutual authentication, challenge
 * generation and PIN ciphering, in Moc- and Pki-prefixed groups. A second set of operations
 * returns strings: completing authentication, matching fingerprints on a server and checking card
 * status. Every input and output is a raw byte array or string.
 */
using RalreLia.AE.Biometrics;

namespace RalreLia.AE.SM.Client
{
	/// <summary>
	/// SSE_Interface interface of a generic SSE_Client. It must be implemented
	/// by the application wishing to interact with the SSC_Client via proxies.
	/// </summary>
	public interface SecureMessagingInterface
	{	
		byte[] VerifyMac(byte[] CardResponse);
		byte[] MocGenerateSessionKeys(byte[] CardCryptogram);
		byte[] MocBuildSMCommand(byte[] APDU_Command, byte[] APDU_Data, int SM_Command_Case);
		byte[] MocMutualAuthentication(byte[] CSN, byte[] RNDICC, byte[] SNICC);
		byte[] GenerateChallenge();
		byte[] GenerateCipheredPIN(byte[] CSN, byte[] CardCryptogram);
		long CloseSMContexts();
		string CompleteAuthentication(byte[] signature, byte[] certificate);
        string CompleteAuthenticationWithSPChallenge(byte[] signature, byte[] certificate,byte[] spChallenge);
		string MatchOnServer(byte[] fingerprintsBinaryData, FTP_Image capturedImage);
		string CheckCardStatus(byte[] CSN, byte[] Crycks);
		byte[] PkiGenerateSessionKeys(byte[] CardCryptogram);
		byte[] PkiBuildSMCommand(byte[] APDU_Command);
		byte[] PkiBuildSMResetCommand(byte[] APDU_Command, byte[] NewPIN);
		byte[] PkiMutualAuthentication(byte[] CSN, byte[] RNDICC, byte[] SNICC);
		byte[] GenerateFamilyBookCipheredPIN(byte[] CSN, byte[] CardCryptogram);
	}
}
