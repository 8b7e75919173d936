/*
 * Wraps the card's fingerprint functions for one reader. These cover converting captured images to
 * templates, matching on the card against a biometric information template, and reading the two
 * stored templates so they can be matched on the host. Reads store their results in fields that
 * the properties expose and MatchOffCard uses, so ReadFingerprints or a contactless read must come
 * before MatchOffCard. Card calls read reader.CardHandle at the time of the call.
 * MiddlewareExceptions pass through unchanged, other exceptions are wrapped in one, and negative
 * wrapper results are raised as one.
 */
using System;
using RalreLia.AE;
using RalreLia.AE.ReadersMgt;
using RalreLia.AE.Exceptions;
using RalreLia.AE.Biometrics.Exceptions;

namespace RalreLia.AE.Biometrics
{
    /// <summary>
    /// This class provide all functions required to interact with RalreLia card
    /// </summary>
    public class BiometricFacade
    {

        //reference to reader 
        private PCSCReader reader;

        //First BIT of information
        private BIT firstBit= null;
        //SSetcond BIT of information
        private BIT secondBit= null;
        //Template for the first fingerprint
        private FTP_Template firstTemplate= null;
        //Template for the second fingerprint
        private FTP_Template secondTemplate= null;

        /// <summary>
        /// constructor
        /// </summary>
        public BiometricFacade()
        {

        }
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="reader"> </param>
        public BiometricFacade(PCSCReader reader)
        {
            // The reader is kept rather than its handle, so later calls pick up a changed handle.
            // The parameterless constructor leaves the reader null, which suits only ConvertImage,
            // ConvertBmpImage and Match, since these never touch the card.
            this.reader = reader;
        }
        
        /// <summary>
        /// This method is called to read the 2 Biometric Information templates
        /// on the card. the 2 templates are stored in firstBit and seconBit attributes. 
        /// This method throws MiddlewareException on error
        /// </summary>
        public void ReadBiometricInfoTemplates()
        {
            // The wrapper writes both BITs straight into the fields behind FirstBit and SecondBit,
            // which callers can then pass to MatchOnCard.
            try
            {
                //call un-managed method that read templates 
                int result = IDCardWrapper.GetMOCBiometricInformationTemplate(reader.CardHandle, out firstBit, out secondBit);
                if (result < 0)
                    throw new MiddlewareException(result);
            }
            catch (MiddlewareException e)
            {
                // Propagate to application 
                throw e;
            }
            catch (System.Exception e)
            {
                throw new MiddlewareException(e);
            }
        }
        /// <summary>
        /// This method perform fingerprint template conversion from various standards, it converts image to 
        /// template, In order to perform template matching card should be read first, it performs internal 
        /// check when second template is on image format this method throws exception
        /// </summary>
        /// <param name="Image">original image</param>
        /// <param name="FormatType"> TemplateType.ISO_19794  or TemplateType.DINV_66400s</param>
        /// <returns>converted template</returns>
        public FTP_Template ConvertImage(FTP_Image Image, int FormatType)
        {
            try
            {
                // A null image gives null rather than an exception, so callers must check the
                // result.
                if (Image == null)
                    return null;
                FTP_Template t = new FTP_Template();
                t.Format = FormatType;

                //call un-managed method that read templates 
                IDCardWrapper.ConvertImage(Image, FormatType, out t);
                // A null output is raised as ImageConversionException. That type derives from
                // MiddlewareException, so it leaves through the first catch unchanged instead of
                // being wrapped.
                if (t == null)
                    throw new ImageConversionException("Template Converted is null");
                return t;
            }
            catch (MiddlewareException e)
            {
                // Propagate to application 
                throw e;
            }
            catch (System.Exception e)
            {
                throw new MiddlewareException(e);
            }
        }

        public FTP_Template ConvertBmpImage(byte[] bmp,int fingerIndex,int FormatType)
        {
            try
            {
                // A null or empty bitmap gives null rather than an exception.
                if (bmp == null || bmp.Length == 0)
                    return null;
                FTP_Template t = new FTP_Template();
                t.Format = FormatType;

                //call un-managed method that read templates 
                IDCardWrapper.ConvertBmpImage(bmp, FormatType, out t);
                if (t == null)
                    throw new ImageConversionException("Template Converted is null");
                // The finger index is stamped after conversion because MatchOffCard pairs
                // templates by FingerIndex.
                t.FingerIndex= fingerIndex;
                return t;
            }
            catch (MiddlewareException e)
            {
                // Propagate to application 
                throw e;
            }
            catch (System.Exception e)
            {
                throw new MiddlewareException(e);
            }
        }

        
        /// <summary>
        /// This method do matching on card 
        /// </summary>
        public bool MatchOnCard(BIT bit, FTP_Template template)
        {
            // Both arguments are required, and the check throws before any card call is made.
            if (bit == null || template == null)
                throw new MiddlewareException("BIT and Template parameters can not be empty.");

            try
            {
                //call un-managed method that read templates 
                long result = IDCardWrapper.MatchOnCard(reader.CardHandle, bit, template);
                // Zero means a match. A negative value is an error code, raised as the
                // MiddlewareException that ErrorCodes maps it to. Any other value is raised as
                // OnCardMatchingException and treated as the remaining number of tries; for
                // example, 2 gives the message "...is: 2" with code 2. The method therefore never
                // returns false.
                if (result == 0)
                    return true;
                else if (result < 0)
                    throw ErrorCodes.GetMiddlewareException((int)result);
                else
                    throw new OnCardMatchingException ("Oncard matching failed, remaning match try is: " + result, (int)result);    
            }
            catch (OnCardMatchingException  e)
            {
                // Propagate to application 
                throw e;
            }
            catch (MiddlewareException e)
            {
                // Propagate to application 
                throw e;
            }
            catch (System.Exception e)
            {
                throw new MiddlewareException(e);
            }
        }

        /// <summary>
        /// This method should be called after calling ReadFingerprints to read the 2 templates from the card
        /// </summary>
        /// <param name="template"></param>
        public int MatchOffCard(FTP_Template template)
        {
            // At least one template must already have been read from the card.
            if (firstTemplate == null && secondTemplate == null)
                throw new MiddlewareException("BITs are empty, read fingerprint first");

            // The first stored template is checked first, so if both share a finger index the
            // first one wins. The template argument must be non-null, since its FingerIndex is
            // read.
            if (firstTemplate != null && template.FingerIndex == firstTemplate.FingerIndex)
                return Match(template, firstTemplate);
            if (secondTemplate != null && template.FingerIndex == secondTemplate.FingerIndex)
                return Match(template, secondTemplate);
            throw new MiddlewareException("Invalid finger indexes");
        }
        /// <summary>
        /// This method should be called after calling ReadFingerprints to read the 2 templates from the card
        /// </summary>
        /// <param name="template"></param>
        public int Match(FTP_Template template1, FTP_Template template2)
        {
            try
            {
                //call un-managed method that read templates 
                return IDCardWrapper.Match(template1, template2);
            }
            catch (OffCardMatchingException e)
            {
                // Propagate to application 
                throw e;
            }
            catch (MiddlewareException e)
            {
                // Propagate to application 
                throw e;
            }
            catch (System.Exception e)
            {
                throw new MiddlewareException(e);
            }
        }
        public int ReadFingerprints()
        {
            return ReadFingerprints(false);
        }
        /// <summary>
        /// This method should be called after reading fingerprint templates from the card
        /// accessed directly from the card.
        /// </summary>
        public int ReadFingerprints(bool IDAuhtenticated)
        {
            //Check that card genuine
            int result;
            // Passing true skips the genuineness check, leaving it to a caller that has already
            // authenticated the card.
            if (!IDAuhtenticated)
            {
                result = IDCardWrapper.IsCardGenuine(reader.CardHandle);
                if (result < 0)
                    throw new MiddlewareException(result);
            }
            //Read Finger Prints
            result = IDCardWrapper.ReadFingerprints(reader.CardHandle, out this.firstTemplate, out this.secondTemplate);
            if (result < 0)
                throw ErrorCodes.GetMiddlewareException(result);
            return result;

        }

        public byte[] ReadFingerprintsBinaryData()
        {
            return ReadFingerprintsBinaryData(false);
        }

        /// <summary>
        /// This method should be called after reading fingerprint templates from the card in a binary format of *.PRM file
        /// accessed directly from the card.
        /// </summary>
        public byte[] ReadFingerprintsBinaryData(bool IDAuhtenticated)
        {
            //Check that card genuine
            int result;
            byte[] binaryData = null;

            if (!IDAuhtenticated)
            {
                result = IDCardWrapper.IsCardGenuine(reader.CardHandle);
                if (result < 0)
                    throw new MiddlewareException(result);
            }

            //Read Finger Prints Binary data
            result = IDCardWrapper.ReadFingerprintsBinaryData(reader.CardHandle, out binaryData);
            // Failure is judged by the returned data rather than by the result code, which is only
            // carried into the exception. For example, a result of 0 with empty data still throws.
            if (binaryData == null || binaryData.Length == 0)
                throw new MiddlewareException(result);
            return binaryData;
        }

        /// <summary>
        /// This method should be called for contact-less card to read FP using CN+DOB+EXP
        /// accessed directly from the card.
        /// </summary>
        public int readFingerprintsContactless(byte[] CardNumber, byte[] DateOfBirth, byte[] ExpiryDate)
        {
            //Read Finger Prints
            int result = IDCardWrapper.ReadFingerprintsContactless(reader.CardHandle, CardNumber, DateOfBirth, ExpiryDate,
                                                           ref firstTemplate, ref secondTemplate);
            if (result < 0)
                throw new MiddlewareException(result);
            return result;

        }

        /// <summary>
        /// This method should be called for contact-less card to read FP using CAN(CN+DOB+EXP) -32-
        /// accessed directly from the card.
        /// </summary>
        public int readFingerprintsContactlessWithMRZData(byte[] MRZData)
        {
            //Read Finger Prints
            int result = IDCardWrapper.ReadFingerprintsContactlessWithMRZData(reader.CardHandle, MRZData,
                                                           ref firstTemplate, ref secondTemplate);
            if (result < 0)
                throw new MiddlewareException(result);
            return result;

        }
        /// <summary>
        /// First Bit information
        /// </summary>
        public BIT FirstBit
        {
            get { return firstBit; }
        }
        /// <summary>
        /// Second Bit information
        /// </summary>
        public BIT SecondBit
        {
            get { return secondBit; }
        }
        /// <summary>
        /// First template template stored on the fingerprint
        /// </summary>
        public FTP_Template FirstTemplate
        {
            get { return firstTemplate; }
        }
        /// <summary>
        /// Second  template stored on the fingerprint
        /// </summary>
        public FTP_Template SecondTemplate
        {
            get { return secondTemplate; }
        }

    }//end of Facade
}//end of namespace
