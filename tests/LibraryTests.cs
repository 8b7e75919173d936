/*
 * Exercises the library end to end against the card data in the example's card.json, one xUnit
 * fact per feature area. The constructor points IDCardWrapper at that file through an environment
 * variable, discovers readers and picks the contact ID-card reader, and Dispose disconnects the
 * readers and closes the context. xUnit builds a new LibraryTests for each fact, so every fact
 * gets its own setup and teardown. Several facts check card state across a sequence of calls, such
 * as tries counting down, a changed PIN or a replaced key. A second class runs the example program
 * and checks its console output.
 */
using System;
using System.IO;
using System.Linq;
using RalreLia.AE;
using RalreLia.AE.Biometrics;
using RalreLia.AE.Biometrics.Exceptions;
using RalreLia.AE.Config;
using RalreLia.AE.Containers;
using RalreLia.AE.Exceptions;
using RalreLia.AE.PKI;
using RalreLia.AE.ReadersMgt;
using RalreLia.AE.SM.Client;
using Xunit;

namespace RalreLiaSybeZo.Tests
{
    /// <summary>
    /// Runs the library against the card stand-in loaded from the example's card.json.
    /// </summary>
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// Resolved from the test output directory four levels up to the example project. It is
        /// internal so that LibraryExampleTests can pass the same file to the example program.
        /// </summary>
        internal static readonly string CardFile = Path.Combine(AppContext.BaseDirectory, "../../../../001_RalreLiaAE/Example/card.json");
        /// <summary>
        /// Shared HMAC and secure-messaging key. The facts expect the card data to have been
        /// produced with this same key.
        /// </summary>
        static readonly byte[] SecretKey = Convert.FromHexString("00067880F5E256C7C47EEF1BB4E86325E82DCEBCDFAD870F21490F3DAED05397");
        readonly ReaderManagement management = new ReaderManagement();
        readonly PCSCReader reader;

        public LibraryTests()
        {
            // Set before DiscoverReaders so that discovery works from the card file named here
            // rather than from whatever the variable held before.
            Environment.SetEnvironmentVariable(IDCardWrapper.CardFileVariable, CardFile);
            management.DiscoverReaders();
            reader = management.SelectIDCardReader();
        }

        public void Dispose()
        {
            // Readers are disconnected before the context is closed.
            management.DisconnectAllReaders();
            management.CloseContext();
        }

        [Fact]
        public void ReadersAreFoundAndSelectedByTypeNameAndATR()
        {
            // Reader 0 is the contact ID-card reader, reader 1 the contactless one, and reader 2
            // has no card, so connecting to it fails.
            Assert.Equal(3, management.Readers.Length);
            Assert.Equal("Contact Reader 0", reader.ReaderName);
            Assert.Equal(CardTypeEnum.UAE_ID_CARD, reader.Type);
            Assert.Same(management.Readers[1], management.SelectIDCardContactlessReader());
            Assert.Same(reader, management.SelectReaderByATR(reader.ATR));
            Assert.Same(management.Readers[2], management.SelectReaderByName("Empty Reader 2"));
            Assert.Equal(CardStatusEnum.CONNECTION_FAILED, management.Readers[2].Status);
            Assert.Null(management.SelectTestIDCardReader());
            Assert.Null(management.SelectSAM());
            // Closing the context and discovering again yields the same three readers and does not
            // add to the old list.
            management.CloseContext();
            management.DiscoverReaders();
            Assert.Equal(3, management.Readers.Length);
        }

        [Fact]
        public void ATRPrefixesClassifyCards()
        {
            Assert.True(ATRSetting.Is_UAE_Card(Convert.FromHexString("3B8F800180318065")));
            Assert.True(ATRSetting.Is_UAE_TestCard(Convert.FromHexString("3B8F800180318165")));
            Assert.True(ATRSetting.Is_UAE_SAM(Convert.FromHexString("3B6E00000031C071")));
            // A byte string too short to hold the prefix is rejected rather than throwing, and so
            // is null.
            Assert.False(ATRSetting.Is_UAE_Card(Convert.FromHexString("3B8F80")));
            Assert.False(ATRSetting.Is_UAE_Card(null));
        }

        [Fact]
        public void CardInfoReadsTheCardAndAMissingCardThrows()
        {
            var info = reader.GetCardInfo();
            Assert.Equal("0102030405060708", Convert.ToHexString(info.GetCardSerialNumber()));
            Assert.Equal(2, info.GetCardVersion());
            Assert.Equal(new byte[] { 3 }, info.GetMaxFailedMatch());
            // The contactless reader and the empty reader both throw MiddlewareException when card
            // info is requested.
            Assert.Throws<MiddlewareException>(() => management.Readers[1].GetCardInfo().GetChipSerialNumber());
            Assert.Throws<MiddlewareException>(() => management.Readers[2].GetCardInfo().GetCardSerialNumber());
        }

        [Fact]
        public void FingerprintsMatchOffAndOnCardAndBlockAfterTheLastTry()
        {
            var biometrics = reader.GetBiometricFacade();
            biometrics.ReadBiometricInfoTemplates();
            biometrics.ReadFingerprints();
            var first = biometrics.FirstTemplate;
            // The first template's fingerprint is turned into a bitmap by the example's Bmp helper
            // and converted back into an ISO 19794 template, so the capture should match that
            // template exactly.
            var captured = biometrics.ConvertBmpImage(RalreLia.AE.Example.Program.Bmp(first.Fingerprint), first.FingerIndex, FTP_TemplateType.ISO_19794);

            // A perfect off-card match scores 20000, while a different finger must score no higher
            // than 12999.
            Assert.Equal(20000, biometrics.MatchOffCard(captured));
            Assert.InRange(biometrics.Match(captured, biometrics.SecondTemplate), 0, 12999);
            // A successful on-card match uses up no tries. Each failure lowers RemainingTry from
            // the card's maximum of three, so the third failure blocks the matching application.
            Assert.True(biometrics.MatchOnCard(biometrics.FirstBit, captured));
            Assert.Equal(2, Assert.Throws<OnCardMatchingException>(() => biometrics.MatchOnCard(biometrics.SecondBit, captured)).RemainingTry);
            Assert.Equal(1, Assert.Throws<OnCardMatchingException>(() => biometrics.MatchOnCard(biometrics.SecondBit, captured)).RemainingTry);
            Assert.Throws<MOCApplicationBlockedException>(() => biometrics.MatchOnCard(biometrics.SecondBit, captured));
            Assert.Throws<MiddlewareException>(() => management.Readers[2].GetBiometricFacade().ReadBiometricInfoTemplates());
            // Three bytes are not a readable bitmap, so conversion fails with
            // ImageConversionException.
            Assert.Throws<ImageConversionException>(() => biometrics.ConvertBmpImage(new byte[] { 1, 2, 3 }, 1, FTP_TemplateType.ISO_19794));
            // A fresh facade whose templates were never read cannot match, so reading them first
            // is a precondition.
            Assert.Throws<MiddlewareException>(() => new BiometricFacade(reader).MatchOffCard(captured));
        }

        [Fact]
        public void FingerprintFileParsesToTheCardsTemplatesAndNumbers()
        {
            var biometrics = reader.GetBiometricFacade();
            biometrics.ReadFingerprints();
            var parser = new FingerprintsParser();
            // Parses the raw fingerprint file, so both templates can be compared field by field
            // with the ones the facade decoded.
            parser.parse(biometrics.ReadFingerprintsBinaryData());

            foreach (var (parsed, read) in new[] { (parser.getFirstTemplate(), biometrics.FirstTemplate), (parser.getSecondTemplate(), biometrics.SecondTemplate) })
            {
                Assert.Equal(read.FingerIndex, parsed.FingerIndex);
                Assert.Equal(read.Fingerprint, parsed.Fingerprint);
            }
            Assert.Equal("123456789", parser.getCardNumber());
            Assert.Equal("784198512345671", parser.getNationalId());

            parser = new FingerprintsParser();
            // The contactless reader's file holds a single template. Its signature is an
            // HMAC-SHA256 over the signed data, computed with SecretKey.
            parser.parse(management.Readers[1].GetBiometricFacade().ReadFingerprintsBinaryData());
            Assert.Equal(1, parser.getFirstTemplate().FingerIndex);
            Assert.Null(parser.getSecondTemplate());
            Assert.Equal(System.Security.Cryptography.HMACSHA256.HashData(SecretKey, parser.getSignedData()), parser.getSignature());
        }

        [Fact]
        public void ContactlessFingerprintsNeedTheCardsAccessData()
        {
            var biometrics = management.Readers[1].GetBiometricFacade();
            // This access string runs the same three values together as the next call, except its
            // final digit is 2 where the expiry value ends in 1, so it is refused.
            Assert.Throws<MiddlewareException>(() => biometrics.readFingerprintsContactlessWithMRZData("123456789850101300102"u8.ToArray()));
            biometrics.readFingerprintsContactless("123456789"u8.ToArray(), "850101"u8.ToArray(), "300101"u8.ToArray());
            Assert.Equal(1, biometrics.FirstTemplate.FingerIndex);
        }

        [Fact]
        public void OnCardMatchingDataIsABerTlvTemplate()
        {
            // Worked example: 300 data bytes give an inner tag 0x81 with long-form length 0x82
            // 0x01 0x2C (300), wrapped in tag 0x7F2E with length 0x82 0x01 0x30 (304 = 4 header
            // bytes + 300). That is 5 + 304 = 309 bytes in total.
            var data = new FTP_Template { Fingerprint = new byte[300] }.PrepareDataForOncardMatching();
            Assert.Equal(new byte[] { 0x7F, 0x2E, 0x82, 0x01, 0x30, 0x81, 0x82, 0x01, 0x2C }, data.Take(9));
            Assert.Equal(309, data.Length);
        }

        [Fact]
        public void MifareReadsAndUpdatesOnlyWithTheSectorKey()
        {
            var contactless = management.SelectIDCardContactlessReader();
            // The contact reader cannot switch to Mifare emulation and returns null instead of
            // throwing.
            Assert.Null(reader.SwitchToMifareEmulation(0));
            var mifare = contactless.SwitchToMifareEmulation(1);
            Assert.True(contactless.IsMifareEmulationActive());
            mifare.LoadKey(0, Convert.FromHexString("B0B1B2B3B4B5"));
            Assert.Equal("Hello Mifare", System.Text.Encoding.ASCII.GetString(mifare.ReadBinary(4, 0, 0x61), 0, 12));
            mifare.UpdateBinary(5, 0, 0x61, Enumerable.Repeat((byte)7, 16).ToArray());
            Assert.Equal(Enumerable.Repeat((byte)7, 16), mifare.ReadBinary(5, 0, 0x61));
            // The sector reads with key type 0x61 but fails with 0x60 under the loaded key.
            Assert.Throws<MiddlewareException>(() => mifare.ReadBinary(4, 0, 0x60));
            // Replaces the sector key, so the key loaded earlier no longer reads the sector.
            mifare.UpdateKey(1, 0, 0x61, Convert.FromHexString("B0B1B2B3B4B5"), new byte[6]);
            Assert.Throws<MiddlewareException>(() => mifare.ReadBinary(4, 0, 0x61));
        }

        [Fact]
        public void ContainerDataNeedsItsPinAndKeyAndFreezes()
        {
            var container = new HealthInsuranceContainer(reader);
            byte[] key = new byte[8], pin = "12345678"u8.ToArray();
            container.CreateKey(1, 2, key);
            container.CreatePin(3, pin);
            // Creates an 8-byte file 0x20. The write then places {9,9} at offsets 2 and 3.
            container.CreateDataFile(0x20, new FAC(3, 1, 2), new FAC(3, 1, 2), 8);
            container.UpdateData(0x20, 3, pin, 1, 2, key, 2, new byte[] { 9, 9 });

            // Reading 4 bytes from offset 1 covers offsets 1 to 4 and gives {0,9,9,0}.
            Assert.Equal(new byte[] { 0, 9, 9, 0 }, container.ReadData(0x20, 3, pin, 1, 2, key, 1, 4));
            Assert.Equal(IDCardWrapper.E_WRONG_PIN, Assert.Throws<MiddlewareException>(() => container.ReadData(0x20, 3, new byte[8], 1, 2, key, 0, 1)).Code);
            Assert.Equal(IDCardWrapper.E_WRONG_KEY, Assert.Throws<MiddlewareException>(() => container.ReadData(0x20, 3, pin, 1, 2, new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 }, 0, 1)).Code);
            // Offset 6 plus length 4 reaches 10, past the 8-byte file, so the read is refused.
            Assert.Equal(IDCardWrapper.E_OUT_OF_RANGE, Assert.Throws<MiddlewareException>(() => container.ReadData(0x20, 3, pin, 1, 2, key, 6, 4)).Code);
            // After this freeze, reads are denied but the update below still succeeds with the
            // same PIN and key.
            container.FreezeAccessConditions(0x20, false, true);
            Assert.Equal(IDCardWrapper.E_ACCESS_DENIED, Assert.Throws<MiddlewareException>(() => container.ReadData(0x20, 3, pin, 1, 2, key, 0, 1)).Code);
            container.UpdateData(0x20, 3, pin, 1, 2, key, 0, new byte[] { 1 });
        }

        [Fact]
        public void SecureMessagingProvesTheCardAndChangesThePkiPin()
        {
            var actions = new SecureMessagingActions(reader);
            var server = new SecureMessagingServer.SecureMessagingServer(SecretKey);
            Assert.True(actions.IsCardGenuine(server));
            Assert.True(actions.IsCardGenuineEx(server));
            // With a different server key, IsCardGenuineEx returns false while IsCardGenuine
            // throws CardNotGenuineException.
            Assert.False(actions.IsCardGenuineEx(new SecureMessagingServer.SecureMessagingServer(new byte[32])));
            Assert.Throws<CardNotGenuineException>(() => actions.IsCardGenuine(new SecureMessagingServer.SecureMessagingServer(new byte[32])));
            Assert.True(actions.PkiAuthenticate(server, "1234"));
            // After the reset, the old PIN is refused and only the new one authenticates.
            Assert.True(actions.PkiResetPIN(server, "4321"));
            Assert.Throws<MiddlewareException>(() => actions.PkiAuthenticate(server, "1234"));
            Assert.True(actions.PkiAuthenticate(server, "4321"));
        }

        [Fact]
        public void SecureMatchingNeedsTheSameKeyAndAGoodFinger()
        {
            var actions = new SecureMessagingActions(reader);
            var server = new SecureMessagingServer.SecureMessagingServer(SecretKey);
            var biometrics = reader.GetBiometricFacade();
            biometrics.ReadBiometricInfoTemplates();
            biometrics.ReadFingerprints();
            Assert.True(actions.MatchOnCard(server, biometrics.FirstBit, biometrics.FirstTemplate));
            // Through the server, the second template read from the card matches itself with the
            // full score of 20000.
            Assert.Equal(20000, actions.MatchOffCard(server, biometrics.SecondTemplate));
            // Presenting the second template against the first finger's bit fails and leaves 2
            // tries.
            Assert.Equal(2, Assert.Throws<OnCardMatchingException>(() => actions.MatchOnCard(server, biometrics.FirstBit, biometrics.SecondTemplate)).RemainingTry);
            Assert.Throws<MiddlewareException>(() => actions.MatchOnCard(new SecureMessagingServer.SecureMessagingServer(new byte[32]), biometrics.FirstBit, biometrics.FirstTemplate));
            var other = new FTP_Template { FingerIndex = 1, Fingerprint = new byte[4] };
            // A 4-byte fingerprint cannot score well enough, so the off-card match fails with the
            // low-score code.
            Assert.Equal(ErrorCodes.E_BIOMETRICS_OFFCARD_MATCHING_FAILED_LOW_SCORE, Assert.Throws<MiddlewareException>(() => actions.MatchOffCard(server, other)).Code);
        }

        [Fact]
        public void ErrorCodesMapToTheirExceptions()
        {
            Assert.IsType<IDApplicationBlockedException>(ErrorCodes.GetMiddlewareException(ErrorCodes.E_ID_APPLICATION_BLOCKED));
            Assert.IsType<CardNotGenuineException>(ErrorCodes.GetMiddlewareException(ErrorCodes.E_ID_APPLICATION_VERIFY_CIPHERED_PIN));
            Assert.IsType<MOCApplicationBlockedException>(ErrorCodes.GetMiddlewareException(ErrorCodes.E_MOC_APPLICATION_BLOCKED));
            // An unmapped code falls back to a plain MiddlewareException that still carries the
            // code.
            var other = ErrorCodes.GetMiddlewareException(-5);
            Assert.Equal(typeof(MiddlewareException), other.GetType());
            Assert.Equal(-5, other.Code);
        }

        [Fact]
        public void OcspAnswersGoodAndRevoked()
        {
            // The responder is disposed at the end of the fact. Its CA certificate is re-read into
            // an X509Certificate2 for the validator.
            using var responder = new OcspResponder.OcspResponder();
            var ca = new System.Security.Cryptography.X509Certificates.X509Certificate2(responder.CaCertificate.GetEncoded());
            // Serial 1001 is good. For 1002 and 1003 the validator throws a plain Exception whose
            // message is the status.
            Assert.True(OCSPCertificateValidator.ValidateCertificateOCSP(responder.Url, "1001", ca));
            Assert.Equal("REVOKED", Assert.Throws<Exception>(() => OCSPCertificateValidator.ValidateCertificateOCSP(responder.Url, "1002", ca)).Message);
            Assert.Equal("UNKNOWN", Assert.Throws<Exception>(() => OCSPCertificateValidator.ValidateCertificateOCSP(responder.Url, "1003", ca)).Message);
        }
    }

    public class LibraryExampleTests
    {
        [Fact]
        public void ExampleRunsEveryJob()
        {
            // Console.Out is process-wide, so the example's output is captured here. The finally
            // block restores the writer even if Main throws.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main receives the same card file the library facts use.
                RalreLia.AE.Example.Program.Main(new[] { LibraryTests.CardFile });
            }
            finally
            {
                Console.SetOut(console);
            }

            var text = output.ToString();
            // Each expected line shows that one of the example's jobs ran to completion, up to
            // disconnecting the readers at the end.
            Assert.Contains("Card genuine: True", text);
            Assert.Contains("Revoked Holder serial 1002: not valid (REVOKED)", text);
            Assert.Contains("Card genuine with another server key: CardNotGenuineException", text);
            Assert.Contains("Readers disconnected", text);
        }
    }
}
