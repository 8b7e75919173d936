/*
 * ScanException subtype that DocumentScanner throws when no page was captured.
 */
using System;

namespace SybeZo.DeskLink.Exceptions
{
    class ScanCanceledException : ScanException
    {
        public ScanCanceledException(string message) : base(message)
        {
        }
    }
}
