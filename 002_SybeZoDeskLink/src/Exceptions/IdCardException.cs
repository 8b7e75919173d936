/*
 * Wraps a failure with a message and keeps the original as the inner exception.
 */
using System;

namespace SybeZo.DeskLink.Exceptions
{
    class IdCardException : Exception
    {
        public IdCardException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
