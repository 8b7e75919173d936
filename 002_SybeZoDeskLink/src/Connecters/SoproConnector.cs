/*
 * Starts an external program and passes it one client as command-line arguments. Connect first
 * loads the path and identifier choice into fields through SetupSettings, then parses the JSON
 * data, picks the identifier and builds three quoted arguments: identifier, last name, first name.
 * Double quotes are removed from the national identity number and the names before quoting. A
 * failed data conversion, including null data, ends in ConnectorInvalidDataException, and a
 * missing identifier ends in ConnectorInvalidClientIdException.
 */
using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using System;
using System.Diagnostics;
using System.Text;



namespace SybeZo.DeskLink.Connecters
{
    internal class SoproConnector : IConnector
    {
        private string executablePath;
        private ClientIdAccessor clientIdAccessor;

        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);

            SoproConnectorData dataObject = null;

            try
            {
                dataObject = data.ToObject<SoproConnectorData>();
            }
            catch { }

            if (dataObject == null)
            {
                throw new ConnectorInvalidDataException();
            }

            // FormatInput turns a null national identity number into an empty string, which the
            // check below rejects; the numeric Id is never empty. Example: 12"34 becomes 1234.
            string clientId = clientIdAccessor == ClientIdAccessor.NationalIdentityNumber ? FormatInput(dataObject.NationalIdentityNumber) : dataObject.Id.ToString();

            if (string.IsNullOrEmpty(clientId))
            {
                throw new ConnectorInvalidClientIdException();
            }

            StringBuilder argumentBuilder = new StringBuilder();

            // The argument string begins with a space and separates the three quoted values with
            // single spaces.
            argumentBuilder.Append(" ");
            argumentBuilder.Append(Argument.Quote(clientId));
            argumentBuilder.Append(" ");
            argumentBuilder.Append(Argument.Quote(FormatInput(dataObject.LastName)));
            argumentBuilder.Append(" ");
            argumentBuilder.Append(Argument.Quote(FormatInput(dataObject.FirstName)));

            Process.Start(executablePath, argumentBuilder.ToString());
        }

        private void SetupSettings(JObject settings)
        {
            if (settings == null)
            {
                throw new ConnectorInvalidSettingsException();
            }

            SoproConnectorSettings connectorSettings = null;

            try
            {
                connectorSettings = settings.ToObject<SoproConnectorSettings>();
            }
            catch { }

            if (connectorSettings == null || string.IsNullOrEmpty(connectorSettings.Path))
            {
                throw new ConnectorInvalidSettingsException();
            }

            // Fields are assigned only after this call returns.
            Executable.EnsureValid(connectorSettings.Path);

            executablePath = connectorSettings.Path;
            clientIdAccessor = connectorSettings.ClientIdAccessor;
        }

        /// <summary>
        /// Null becomes an empty string, and every double quote is removed, so no value reaches
        /// Argument.Quote with a quote character in it.
        /// </summary>
        private string FormatInput(string input)
        {
            if (input == null)
            {
                return string.Empty;
            }

            return input.Replace("\"", "");
        }
    }
}
