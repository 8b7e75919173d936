/*
 * Base of the scan exceptions; DocumentScanner also throws it directly for driver and acquisition
 * failures.
 */
using System;

namespace SybeZo.DeskLink.Exceptions
{
    class ScanException : Exception
    {
        public ScanException(string message) : base(message)
        {
        }

        public ScanException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
