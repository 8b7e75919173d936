/*
 * ScanException subtype; ScanUploader throws it with a null inner exception for an unsuccessful
 * status.
 */
using System;

namespace SybeZo.DeskLink.Exceptions
{
    class ScanUploadException : ScanException
    {
        public ScanUploadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
