/*
 * Runs card operations that need a secure-messaging peer behind SecureMessagingInterface: proving
 * the card genuine, fingerprint matching on or off the card, and PKI PIN verification and reset.
 * Each operation takes a challenge or cryptogram from the card, hands it to the peer and feeds the
 * peer's answer back to the card, so the steps must run in the order written. Null or wrongly
 * sized answers raise exceptions, and card return codes become specific exception types.
 * IsCardGenuine, IsCardGenuineEx and MatchOnCard close the peer's SM contexts in a finally block.
 */
using RalreLia.AE.Biometrics;
using RalreLia.AE.Biometrics.Exceptions;
using RalreLia.AE.Exceptions;
using RalreLia.AE.ReadersMgt;
using System;

namespace RalreLia.AE.SM.Client
{
    public class SecureMessagingActions
    {
        /// <summary>
        /// Used for its card handle, its CardInfo and its biometric facade.
        /// </summary>
        private PCSCReader reader;

        public SecureMessagingActions(PCSCReader reader)
        {
            this.reader = reader;
        }

        /// <summary>
        /// Returns true or throws; it never returns false. Required sizes are: challenge 8 bytes,
        /// card serial 8, card cryptogram 12 and ciphered PIN 10.
        /// </summary>
        public bool IsCardGenuine(SecureMessagingInterface SMM)
        {
            try
            {
                byte[] challenge = SMM.GenerateChallenge();
                if (challenge == null)
                {
                    throw new SecureMessagingException("Challenge is null, server error");
                }
                else if (challenge.Length != 8)
                {
                    throw new SecureMessagingException("Challenge size is not valid: " + challenge.Length);
                }

                byte[] serial = reader.GetCardInfo().GetCardSerialNumber();
                if (serial == null)
                {
                    throw new SecureMessagingException("Card Serial Number is null.");
                }
                else if (serial.Length != 8)
                {
                    throw new SecureMessagingException("Card Serial Number size is not valid: " + serial.Length);
                }

                byte[] Cryptogram;
                // ret is not checked here; a failed call shows only as a null or wrongly sized
                // cryptogram.
                int ret = IDCardWrapper.GenerateCardCryptogram(reader.CardHandle, challenge, out Cryptogram);
                if (Cryptogram == null)
                {
                    throw new SecureMessagingException("Card cryptogram is null.");
                }
                else if (Cryptogram.Length != 12)
                {
                    throw new SecureMessagingException("Card cryptogram size is not valid " + Cryptogram.Length);
                }


                byte[] cipheredPin = SMM.GenerateCipheredPIN(serial, Cryptogram);
                if (cipheredPin == null)
                {
                    throw new SecureMessagingException("Ciphered PIN is null, server error");
                }
                else if (cipheredPin.Length != 10)
                {
                    throw new SecureMessagingException("Ciphered pin size is not valid " + cipheredPin.Length);
                }

                ret = IDCardWrapper.VerifyCipheredPIN(reader.CardHandle, cipheredPin);
                // Verification codes map as follows: application blocked gives
                // IDApplicationBlockedException; not genuine or a failed ciphered-PIN check gives
                // CardNotGenuineException; any other negative value gives MiddlewareException.
                // Zero or positive counts as success.
                if (ret == ErrorCodes.E_ID_APPLICATION_BLOCKED)
                {
                    throw new IDApplicationBlockedException(ret);
                }
                else if (ret == ErrorCodes.E_SM_CARD_NOT_GENUINE || ret == ErrorCodes.E_ID_APPLICATION_VERIFY_CIPHERED_PIN)
                {
                    throw new CardNotGenuineException(ret);
                }
                else if (ret < 0)
                {
                    throw new MiddlewareException(ret);
                }

                return true;
            }
            catch (SecureMessagingException smex)
            {
                throw smex;
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (Exception e)
            {
                // Anything that is neither SecureMessagingException nor MiddlewareException
                // reaches here and is wrapped.
                throw new MiddlewareException(e);
            }
            finally
            {
                // Errors while closing contexts are swallowed, so they cannot replace the method's
                // own result or exception.
                try
                {
                    SMM.CloseSMContexts();
                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// Variant in which the peer decides. The card answers the challenge through internal
        /// authentication, and the peer returns a status string for the serial and the 4-byte
        /// response.
        /// </summary>
        public bool IsCardGenuineEx(SecureMessagingInterface SMM)
        {
            try
            {
                byte[] challenge = SMM.GenerateChallenge();
                if (challenge == null)
                {
                    throw new SecureMessagingException("Challenge is null, server error");
                }
                else if (challenge.Length != 8)
                {
                    throw new SecureMessagingException("Challenge size is not valid: " + challenge.Length);
                }

                byte[] serial = reader.GetCardInfo().GetCardSerialNumber();
                if (serial == null)
                {
                    throw new SecureMessagingException("Card Serial Number is null.");
                }
                else if (serial.Length != 8)
                {
                    throw new SecureMessagingException("Card Serial Number size is not valid: " + serial.Length);
                }

                byte[] crycks;
                int ret = IDCardWrapper.InternalAuthenticate(reader.CardHandle, challenge,out crycks);
                if (crycks == null)
                {
                    throw new SecureMessagingException("Crycks is null.");
                }
                else if (crycks.Length != 4)
                {
                    throw new SecureMessagingException("Crycks size is not valid " + crycks.Length);
                }
                
                // A null or empty status is an error. A leading '-' is parsed as an error code,
                // e.g. "-12" gives MiddlewareException(-12); text that does not parse as an int
                // throws FormatException, which the general catch wraps. Exactly "SUCCESS" returns
                // true, and anything else returns false.
                string status = SMM.CheckCardStatus(serial, crycks);
                if (status == null || "".Equals(status))
                {
                    throw new SecureMessagingException("Genuine Status is null, server error");
                }
                else if(status.StartsWith("-"))
                {
                    throw new MiddlewareException(int.Parse(status));
                }
                else if ("SUCCESS".Equals(status))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (SecureMessagingException smex)
            {
                throw smex;
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (Exception e)
            {
                throw new MiddlewareException(e);
            }
            finally
            {
                // Unlike IsCardGenuine, a failure in CloseSMContexts is not caught here, so it
                // replaces the return value or any exception already in flight.
                SMM.CloseSMContexts();
            }

        }

        /// <summary>
        /// The MOC applet and the peer authenticate each other and derive session keys. The
        /// template's match data is then sent to the card, wrapped by the peer as a
        /// secure-messaging command for the reference qualifier in bit.
        /// </summary>
        public bool MatchOnCard(SecureMessagingInterface SMM, BIT bit, FTP_Template template)
        {
            try
            {
                byte[] serial = reader.GetCardInfo().GetCardSerialNumber();
                byte[] mocSerial = reader.GetCardInfo().GetMOCSerialNumber();
                byte[] challenge;

                int ret = IDCardWrapper.MOC_GetChallenge(reader.CardHandle, out challenge);
                if (challenge == null)
                {
                    throw new MiddlewareException(ret);
                }

                byte[] smCryptogram = SMM.MocMutualAuthentication(serial, challenge, mocSerial);
                if (smCryptogram == null)
                {
                    throw new SecureMessagingException("SM Cryptogram is null, server error");
                }

                ret = IDCardWrapper.MOC_MutualAuthentication(reader.CardHandle, smCryptogram, out byte[] cardCryptogram);
                if (cardCryptogram == null)
                {
                    throw new MiddlewareException(ret);
                }

                byte[] sessionCryptogram = SMM.MocGenerateSessionKeys(cardCryptogram);
                // A first byte of '-' from the peer is treated as an error marker and reported as
                // E_MOC_SESSION_KEYS.
                if (sessionCryptogram == null || sessionCryptogram[0] == '-')
                {
                    throw ErrorCodes.GetMiddlewareException(ErrorCodes.E_MOC_SESSION_KEYS);
                }

                byte[] matchData = template.PrepareDataForOncardMatching();
                // Four-byte command header whose last byte is the reference data qualifier taken
                // from bit; the peer wraps it together with matchData.
                byte[] matchApdu = new byte[] { 0x0C, 0x20, 0x00, (byte)bit.ReferenceDataQualifier };

                byte[] cipheredMatchData = SMM.MocBuildSMCommand(matchApdu, matchData, 3);
                if (cipheredMatchData == null)
                {
                    throw new SecureMessagingException("SM Command is null, server error");
                }

                ret = IDCardWrapper.MOC_Verify(reader.CardHandle, cipheredMatchData);
                // ret 0 is a match. A positive ret is the remaining try count, e.g. 2 gives
                // OnCardMatchingException with RemainingTry 2. E_MOC_APPLICATION_BLOCKED and other
                // negative codes become the corresponding middleware exceptions.
                if (ret == 0)
                {
                    return true;
                }
                else if (ret > 0)
                {
                    throw new OnCardMatchingException("Oncard matching failed, remaning match try is: " + ret, ret);
                }
                else if (ret == ErrorCodes.E_MOC_APPLICATION_BLOCKED)
                {
                    throw new MOCApplicationBlockedException(ret);
                }
                else {
                    throw new MiddlewareException(ret);
                }

            }
            catch (OnCardMatchingException ocmex)
            {
                // OnCardMatchingException derives directly from Exception, so without this catch
                // the general catch below would wrap it and lose RemainingTry.
                throw ocmex;
            }
            catch (MiddlewareException mex)
            {
                throw mex;
            }
            catch (Exception e)
            {
                throw new MiddlewareException(e);
            }
            finally
            {
                SMM.CloseSMContexts();
            }
        }

        /// <summary>
        /// Runs only after IsCardGenuine succeeds; that call throws otherwise and has already
        /// closed the peer contexts. A score of 13000 or more passes, and the second card template
        /// is tried only when the first scores below that. Example: 9000 then 15000 returns 15000.
        /// If both fall short, E_BIOMETRICS_OFFCARD_MATCHING_FAILED_LOW_SCORE is thrown.
        /// </summary>
        public int MatchOffCard(SecureMessagingInterface SMM, FTP_Template template)
        {
            int matchResult = 0;
            if (IsCardGenuine(SMM))
            {
                reader.GetBiometricFacade().ReadFingerprints(true);
                matchResult = reader.GetBiometricFacade().Match(template, reader.GetBiometricFacade().FirstTemplate);
                if (matchResult < 13000)
                {
                    matchResult = reader.GetBiometricFacade().Match(template, reader.GetBiometricFacade().SecondTemplate);
                }
                if (matchResult < 13000)
                {
                    throw new MiddlewareException(ErrorCodes.E_BIOMETRICS_OFFCARD_MATCHING_FAILED_LOW_SCORE);
                }
            }
            return matchResult;

        }

        /// <summary>
        /// Performs mutual authentication with the peer, then sends a secure-messaging command
        /// carrying the encoded PIN. Earlier card calls fail only through null outputs; the final
        /// send must return exactly 0.
        /// </summary>
        public bool PkiAuthenticate(SecureMessagingInterface SMM,String PIN)
        {
            int ret = IDCardWrapper.PKI_GetSerialNumber(reader.CardHandle, out byte[] mainSerial);
            if (mainSerial == null)
            {
                throw new MiddlewareException(ret);
            }

            byte[] serial ;
            int version = reader.GetCardInfo().GetCardVersion();
            // Version 1 uses the card serial number. Any other version uses the first 8 bytes of
            // the PKI serial, so mainSerial must hold at least 8 bytes or Array.Copy throws.
            if (version == 1)
            {
                serial = reader.GetCardInfo().GetCardSerialNumber();
            }
            else {
                serial = new byte[8];
                Array.Copy(mainSerial, serial, 8);
            }

            ret = IDCardWrapper.PKI_GetChallenge(reader.CardHandle, out byte[] Challenge);
            if (Challenge == null)
            {
                throw new MiddlewareException(ret);
            }

            byte[] cryptogram = SMM.PkiMutualAuthentication(serial, Challenge, mainSerial);
            if (cryptogram == null)
            {
                throw new SecureMessagingException("SM Cryptogram is null, server error");
            }
            // The cryptograms and the final send result are written to the console.
            Console.WriteLine("Server Cryptogram: " + Utils.Utils.ByteArrayToHex(cryptogram));

            ret = IDCardWrapper.PKI_MutualAuthentication(reader.CardHandle, cryptogram, out byte[] cardCryptogram);
            if (cardCryptogram == null)
            {
                throw new MiddlewareException(ret);
            }
            Console.WriteLine("Card Cryptogram: " + Utils.Utils.ByteArrayToHex(cardCryptogram));

            byte[] sessionKeys = SMM.PkiGenerateSessionKeys(cardCryptogram);
            if (sessionKeys == null)
            {
                throw new SecureMessagingException("SM sessionKeys is null, server error");
            }

            ret = IDCardWrapper.PKI_EncodePIN(Utils.Utils.StringToByteArray(PIN), out byte[] pinEncoded);
            if (pinEncoded == null)
            {
                throw new MiddlewareException(ret);
            }

            // Five-byte header placed ahead of the encoded PIN. Version 2 changes byte 3 from 0x01
            // to 0x81; version 1 and any other version keep 0x01. With an 8-byte encoded PIN the
            // command is 13 bytes.
            byte[] smCommandData = new byte[] { 0x0C, 0x20, 0x00, 0x01, 0x08 };

            if (version == 2)
            {
                smCommandData[3] = 0x81;
            }

            byte[] CommandData = new byte[smCommandData.Length + pinEncoded.Length];
            Array.Copy(smCommandData, CommandData, smCommandData.Length);
            Array.Copy(pinEncoded, 0, CommandData, smCommandData.Length, pinEncoded.Length);
            byte[] cipheredCommand = SMM.PkiBuildSMCommand(CommandData);
            if (cipheredCommand == null)
            {
                throw new SecureMessagingException("SM Command is null, server error");
            }

            ret = IDCardWrapper.PKI_SendSMCommand(reader.CardHandle, cipheredCommand);
            Console.WriteLine("Execute command response: " + ret);
            if (ret != 0)
            {
                throw new MiddlewareException(ret);
            }

            return true;
        }

        /// <summary>
        /// Same authentication steps as PkiAuthenticate; only the final command differs.
        /// </summary>
        public bool PkiResetPIN(SecureMessagingInterface SMM, String PIN)
        {
            int ret = IDCardWrapper.PKI_GetSerialNumber(reader.CardHandle, out byte[] mainSerial);
            if (mainSerial == null)
            {
                throw new MiddlewareException(ret);
            }

            byte[] serial;
            int version = reader.GetCardInfo().GetCardVersion();
            if (version == 1)
            {
                serial = reader.GetCardInfo().GetCardSerialNumber();
            }
            else
            {
                serial = new byte[8];
                Array.Copy(mainSerial, serial, 8);
            }

            ret = IDCardWrapper.PKI_GetChallenge(reader.CardHandle, out byte[] Challenge);
            if (Challenge == null)
            {
                throw new MiddlewareException(ret);
            }

            byte[] cryptogram = SMM.PkiMutualAuthentication(serial, Challenge, mainSerial);
            if (cryptogram == null)
            {
                throw new SecureMessagingException("SM Cryptogram is null, server error");
            }
            Console.WriteLine("Server Cryptogram: " + Utils.Utils.ByteArrayToHex(cryptogram));

            ret = IDCardWrapper.PKI_MutualAuthentication(reader.CardHandle, cryptogram, out byte[] cardCryptogram);
            if (cardCryptogram == null)
            {
                throw new MiddlewareException(ret);
            }
            Console.WriteLine("Card Cryptogram: " + Utils.Utils.ByteArrayToHex(cardCryptogram));

            byte[] sessionKeys = SMM.PkiGenerateSessionKeys(cardCryptogram);
            if (sessionKeys == null)
            {
                throw new SecureMessagingException("SM SessionKeys is null, server error");
            }

            ret = IDCardWrapper.PKI_EncodePIN(Utils.Utils.StringToByteArray(PIN), out byte[] pinEncoded);
            if (pinEncoded == null)
            {
                throw new MiddlewareException(ret);
            }

            // Four-byte header. Unlike PkiAuthenticate, the encoded PIN is not appended here but
            // passed separately to PkiBuildSMResetCommand. Version 2 again sets byte 3 to 0x81.
            byte[] smCommandData = new byte[] { 0x0C, 0x2C, 0x00, 0x01 };

            if (version == 2)
            {
                smCommandData[3] = 0x81;
            }

            byte[] cipheredCommand = SMM.PkiBuildSMResetCommand(smCommandData, pinEncoded);
            if (cipheredCommand == null)
            {
                throw new SecureMessagingException("SM Command is null, server error");
            }

            ret = IDCardWrapper.PKI_SendSMCommand(reader.CardHandle, cipheredCommand);
            Console.WriteLine("Execute command response: " + ret);
            if (ret != 0)
            {
                throw new MiddlewareException(ret);
            }

            return true;
        }


    }
}
