/*
 * Base of the connector exceptions, created with or without a message.
 */
using System;

namespace SybeZo.DeskLink.Exceptions
{
    class ConnectorException : Exception
    {
        public ConnectorException()
        {
        }

        public ConnectorException(string message) : base(message)
        {
        }
    }
}
