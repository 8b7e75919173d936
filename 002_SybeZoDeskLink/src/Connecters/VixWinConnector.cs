/*
 * Starts an external program with one client's identifier and name as command-line flags, with an
 * optional data folder. Connect first loads the path, identifier choice and data path into fields
 * through SetupSettings, then parses the data, picks the identifier, enforces a 64-character limit
 * and creates the data folder if it is missing. Spaces are removed from the national identity
 * number and the names. The arguments are -I for the identifier, -N for the name and, only when a
 * data path is set, -P for that folder.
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
using System.IO;
using System.Text;



namespace SybeZo.DeskLink.Connecters
{
    internal class VixWinConnector : IConnector
    {
        private string executablePath;
        private ClientIdAccessor clientIdAccessor;
        private string dataPath;

        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);

            VixWinConnectorData dataObject = null;

            try
            {
                dataObject = data.ToObject<VixWinConnectorData>();
            }
            catch { }

            if (dataObject == null)
            {
                throw new ConnectorInvalidDataException();
            }

            // A numeric Id is at most 20 characters, even for negative values, so in practice the
            // 64-character limit below only rejects national identity numbers.
            string clientId = clientIdAccessor == ClientIdAccessor.NationalIdentityNumber ? FormatInput(dataObject.NationalIdentityNumber) : dataObject.Id.ToString();

            if (string.IsNullOrEmpty(clientId))
            {
                throw new ConnectorInvalidClientIdException();
            }

            if(clientId.Length > 64)
            {
                throw new ConnectorInvalidClientIdException("VixWin does not support client identifier with more than 64 characters");
            }

            // An empty or absent data path skips folder creation here and leaves out the -P
            // argument later.
            if (!string.IsNullOrEmpty(dataPath) && !Directory.Exists(dataPath))
            {
                Directory.CreateDirectory(dataPath);
            }

            StringBuilder argumentBuilder = new StringBuilder();

            argumentBuilder.Append("-I ");
            argumentBuilder.Append(Argument.Quote(clientId));
            argumentBuilder.Append(" -N ");
            // Names are joined as first^last with spaces removed. Example: "Ann Marie" and "Van
            // Dam" become AnnMarie^VanDam; if both are null, the value is just ^.
            argumentBuilder.Append(Argument.Quote(FormatInput(dataObject.FirstName) + "^" + FormatInput(dataObject.LastName)));

            if (!string.IsNullOrEmpty(dataPath))
            {
                argumentBuilder.Append(" -P ");
                argumentBuilder.Append(Argument.Quote(dataPath));
            }

            Process.Start(executablePath, argumentBuilder.ToString());
        }

        private void SetupSettings(JObject settings)
        {
            if (settings == null)
            {
                throw new ConnectorInvalidSettingsException();
            }

            VixWinConnectorSettings connectorSettings = null;

            try
            {
                connectorSettings = settings.ToObject<VixWinConnectorSettings>();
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
            dataPath = connectorSettings.DataPath;
        }

        /// <summary>
        /// Null becomes an empty string, and every space is removed.
        /// </summary>
        private string FormatInput(string input)
        {
            if(input == null)
            {
                return string.Empty;
            }

            return input.Replace(" ", "");
        }
    }
}
