/*
 * Pulls up to two fingerprint templates, a signature, the signed byte range, a card number and a
 * national ID out of one card response buffer. It walks fixed offsets that shift by one whenever a
 * length field takes its wider form. parse hands the buffer to parseFingerprints, which stores
 * each piece it finds in a field. The getters only return those fields, so each gives null until
 * parse has found that piece. Fields are not cleared between calls, so a value from an earlier
 * buffer stays when a later buffer lacks it.
 */
using System;

namespace RalreLia.AE.Biometrics
{
    public class FingerprintsParser
    {
        FTP_Template firstTemplate;
        FTP_Template secondTemplate;
        byte[] signature;
        byte[] signedData;
        private string nationalId;
        private string cardNumber;

        /// <summary>
        /// The base offsets fit a buffer in which none of the checked length markers is 130. A 130
        /// marker means a two-byte length, one byte longer than the one-byte form, so every offset
        /// after it moves up by one. Each check below shifts only the indices past the marker it
        /// tests, and each later check reads at the already shifted position.
        /// </summary>
        private void parseFingerprints(byte[] results)
        {
            int countIndex = 95;
            int firstHeaderIndex = 96;
            int firstBlockLength = 0;
            int secondHeaderIndex = 4;
            int lengthIndex1 = 7;
            int lengthIndex2 = 52;
            int signedDataIndex = 55;
            int lengthIndex3 = 91;
            int firstBlockLengthIndex = 98;
            int secondBlockLengthIndex = 2;
            int fingerprint_index_1 = 0;
            int fingerprint_data_index_1 = 0;
            int fingerprint_length_1 = 0;
            int fingerprint_index_2 = 0;
            int fingerprint_data_index_2 = 0;
            int fingerprint_length_2 = 0;
            // Example: if results[1] is 130, lengthIndex1 becomes 8, so the next check reads
            // results[8], and firstHeaderIndex moves from 96 to 97.
            if (results[1] == 130)
            {
                firstHeaderIndex += 1;
                countIndex += 1;
                lengthIndex1 += 1;
                lengthIndex2 += 1;
                signedDataIndex += 1;
                lengthIndex3 += 1;
                firstBlockLengthIndex += 1;
            }

            if (results[lengthIndex1] == 130)
            {
                firstHeaderIndex += 1;
                countIndex += 1;
                lengthIndex2 += 1;
                signedDataIndex += 1;
                lengthIndex3 += 1;
                firstBlockLengthIndex += 1;
            }

            if (results[lengthIndex2] == 130)
            {
                firstHeaderIndex += 1;
                countIndex += 1;
                signedDataIndex += 1;
                lengthIndex3 += 1;
                firstBlockLengthIndex += 1;
            }

            if (results[signedDataIndex] == 130)
            {
                firstHeaderIndex += 1;
                countIndex += 1;
                lengthIndex3 += 1;
                firstBlockLengthIndex += 1;
            }

            if (results[lengthIndex3] == 130)
            {
                firstHeaderIndex += 1;
                countIndex += 1;
                firstBlockLengthIndex += 1;
            }

            // Bounds guard before any template read. The count byte at countIndex selects the
            // templates: 0 reads none, 1 only the first, more than 1 both.
            if (firstHeaderIndex + 28 < results.Length)
            {
                if (results[countIndex] > 0)
                {
                    // With marker 130, firstBlockLength is the high byte times 256 plus the low
                    // byte, e.g. 0x01 0x2C gives 300. With 129 it is the single next byte. Any
                    // other marker leaves it 0 and firstHeaderIndex unmoved.
                    if (results[firstBlockLengthIndex] == 130)
                    {
                        firstBlockLength = results[firstBlockLengthIndex + 1] * 16 * 16 + results[firstBlockLengthIndex + 2];
                        firstHeaderIndex += 5;
                    }
                    else if (results[firstBlockLengthIndex] == 129)
                    {
                        firstBlockLength = results[firstBlockLengthIndex + 1];
                        firstHeaderIndex += 4;
                    }

                    // Inside the block, the finger index sits 15 bytes past the header and the
                    // data starts 28 bytes past it, with its length marker two bytes before the
                    // data. A 130 marker puts the second length byte where the data would start,
                    // so the start moves by one. A marker that is neither 130 nor 129 yields an
                    // empty template.
                    fingerprint_index_1 = results[firstHeaderIndex + 15];
                    fingerprint_data_index_1 = firstHeaderIndex + 28;
                    fingerprint_length_1 = 0;
                    if (results[fingerprint_data_index_1 - 2] == 130)
                    {
                        fingerprint_length_1 = results[fingerprint_data_index_1 - 1] * 16 * 16 + results[fingerprint_data_index_1];
                        ++fingerprint_data_index_1;
                    }
                    else if (results[fingerprint_data_index_1 - 2] == 129)
                        fingerprint_length_1 = results[fingerprint_data_index_1 - 1];
                    byte[] destinationArray = new byte[fingerprint_length_1];
                    Array.Copy(results, fingerprint_data_index_1, destinationArray, 0, fingerprint_length_1);
                    this.firstTemplate = new FTP_Template()
                    {
                        FingerIndex = (byte)fingerprint_index_1,
                        Format = 1,
                        Fingerprint = destinationArray
                    };
                }

                // This guard runs with secondHeaderIndex still at 4, and with firstBlockLength
                // still 0 when no first template was read or its block marker was neither 130 nor
                // 129.
                if (secondHeaderIndex + firstBlockLength + 28 < results.Length)
                {
                    if (results[countIndex] > 1)
                    {
                        // The second block follows the first. Its header begins at
                        // firstHeaderIndex plus firstBlockLength, where firstHeaderIndex was
                        // already advanced past the first block's length field. It is then moved
                        // past its own length field by 5 or 4 in the same way.
                        secondBlockLengthIndex = firstHeaderIndex + firstBlockLength + 2;
                        secondHeaderIndex = secondBlockLengthIndex - 2;
                        if (results[secondBlockLengthIndex] == 130)
                        {
                            secondHeaderIndex += 5;
                        }
                        else if (results[secondBlockLengthIndex] == 129)
                        {
                            secondHeaderIndex += 4;
                        }

                        fingerprint_index_2 = results[secondHeaderIndex + 15];
                        fingerprint_data_index_2 = secondHeaderIndex + 28;
                        fingerprint_length_2 = 0;
                        if (results[fingerprint_data_index_2 - 2] == 130)
                        {
                            fingerprint_length_2 = results[fingerprint_data_index_2 - 1] * 16 * 16 + results[fingerprint_data_index_2];
                            ++fingerprint_data_index_2;
                        }
                        else if (results[fingerprint_data_index_2 - 2] == 129)
                            fingerprint_length_2 = results[fingerprint_data_index_2 - 1];
                        byte[] destinationArray = new byte[fingerprint_length_2];
                        Array.Copy(results, fingerprint_data_index_2, destinationArray, 0, fingerprint_length_2);
                        this.secondTemplate = new FTP_Template()
                        {
                            FingerIndex = (byte)fingerprint_index_2,
                            Format = 1,
                            Fingerprint = destinationArray
                        };
                    }

                    // dataEnd is the index just past the last template copied: the second when the
                    // count exceeds 1, otherwise the first. The signature and the signed range are
                    // both measured from it.
                    int dataEnd = results[countIndex] > 1 ? fingerprint_data_index_2 + fingerprint_length_2 : fingerprint_data_index_1 + fingerprint_length_1;
                    int signatureIndex = dataEnd + 2;
                    int signatureLength = 0;
                    // Tag 158 at dataEnd puts a length marker at dataEnd+1. With 130 the length is
                    // bytes dataEnd+2 and dataEnd+3 and the signature starts at dataEnd+4. With
                    // 129 the length is byte dataEnd+2 and it starts at dataEnd+3. Without the
                    // tag, signatureLength stays 0 and an empty signature is stored.
                    if (results[signatureIndex - 2] == 158)
                    {
                        ++signatureIndex;
                        if (results[signatureIndex - 2] == 130)
                        {
                            signatureLength = results[signatureIndex - 1] * 16 * 16 + results[signatureIndex];
                            ++signatureIndex;
                        }
                        else if (results[signatureIndex - 2] == 129)
                            signatureLength = results[signatureIndex - 1];
                    }

                    signature = new byte[signatureLength];
                    Array.Copy(results, signatureIndex, signature, 0, signatureLength);
                    // Signed data runs from signedDataIndex-1 up to, but not including, dataEnd,
                    // so it covers everything from that point through the templates. Example:
                    // signedDataIndex 55 and dataEnd 400 copy 346 bytes starting at index 54.
                    int signedDataLength = dataEnd - (signedDataIndex - 1);
                    signedData = new byte[signedDataLength];
                    Array.Copy(results, signedDataIndex - 1, signedData, 0, signedDataLength);
                    // The card number block needs byte 102 at its tag index and 83 two bytes
                    // later. Its length byte follows, then that many ASCII bytes.
                    int cardNumberTagIndex = signedDataIndex + 2;
                    int cardNumberIndex = 0;
                    if (results[signedDataIndex] == 130)
                        ++cardNumberTagIndex;
                    int cardNumberLength = 0;
                    if (results[cardNumberTagIndex] == 102 && results[cardNumberTagIndex + 2] == 83)
                    {
                        cardNumberIndex = cardNumberTagIndex + 3;
                        cardNumberLength = results[cardNumberIndex];
                        byte[] destinationArray = new byte[cardNumberLength];
                        Array.Copy(results, cardNumberIndex + 1, destinationArray, 0, cardNumberLength);
                        this.cardNumber = System.Text.Encoding.ASCII.GetString(destinationArray);
                    }

                    // The national ID tag is expected on the byte right after the card number
                    // text. If the card number block did not match, cardNumberIndex and its length
                    // stay 0 and this looks at index 1.
                    int nationalIdTagIndex = cardNumberIndex + cardNumberLength + 1;
                    int nationalIdIndex = 0;
                    int nationalIdLength = 0;
                    if (results[nationalIdTagIndex] == 101 && results[nationalIdTagIndex + 2] == 83)
                    {
                        nationalIdIndex = nationalIdTagIndex + 3;
                        nationalIdLength = results[nationalIdIndex];
                        byte[] destinationArray = new byte[nationalIdLength];
                        Array.Copy(results, nationalIdIndex + 1, destinationArray, 0, nationalIdLength);
                        this.nationalId = System.Text.Encoding.ASCII.GetString(destinationArray);
                    }

                }
            }
        }

        /// <summary>
        /// Must run before any getter returns a value other than null.
        /// </summary>
        public void parse(byte[] fingerprintsBinaryData)
        {
            parseFingerprints(fingerprintsBinaryData);
        }

        
        public byte[] getSignature()
        {
            return signature;
        }


        public byte[] getSignedData()
        {
            return signedData;
        }

        public FTP_Template getFirstTemplate()
        {
            return firstTemplate;
        }

        public FTP_Template getSecondTemplate()
        {
            return secondTemplate;
        }

        public string getNationalId()
        {
            return nationalId;
        }

        public string getCardNumber()
        {
            return cardNumber;
        }
    }


}
