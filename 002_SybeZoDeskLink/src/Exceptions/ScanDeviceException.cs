/*
 * ScanException subtype that ScanDeviceManager throws, with the cause inside, when listing fails.
 */
using System;

namespace SybeZo.DeskLink.Exceptions
{
    class ScanDeviceException : ScanException
    {
        public ScanDeviceException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
