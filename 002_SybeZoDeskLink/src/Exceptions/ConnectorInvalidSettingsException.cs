/*
 * ConnectorException subtype with only a parameterless constructor, so the default message
 * applies.
 */
using System;

namespace SybeZo.DeskLink.Exceptions
{
    class ConnectorInvalidSettingsException : ConnectorException
    {
        public ConnectorInvalidSettingsException()
        {
        }
    }
}
