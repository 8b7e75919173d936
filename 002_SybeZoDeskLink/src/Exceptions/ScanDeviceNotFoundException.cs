/*
 * ScanException subtype that DocumentScanner throws when the named or default source is missing.
 */
using System;

namespace SybeZo.DeskLink.Exceptions
{
    class ScanDeviceNotFoundException : ScanException
    {
        public ScanDeviceNotFoundException(string message) : base(message)
        {
        }
    }
}
