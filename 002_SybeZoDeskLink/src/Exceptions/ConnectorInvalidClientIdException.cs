/*
 * Subtype of ConnectorException, so a catch of the base type also takes it; the message is
 * optional.
 */
using System;

namespace SybeZo.DeskLink.Exceptions
{
    class ConnectorInvalidClientIdException : ConnectorException
    {
        public ConnectorInvalidClientIdException()
        {
        }

        public ConnectorInvalidClientIdException(string message) : base(message)
        {
        }
    }
}
