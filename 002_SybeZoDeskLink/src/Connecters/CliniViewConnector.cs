/*
 * Launches an external viewer for one client, passing the client's details as a single
 * command-line argument. Connect first loads and checks the settings through SetupSettings, then
 * turns the JSON data into a CliniViewConnectorData and builds the argument string. Every text
 * field goes through FormatInput before it is written, so a value cannot add or break a separator.
 * Both fields are set again on each call, and a failing check throws one of the connector
 * exceptions before any process starts.
 */
using System;
using System.Diagnostics;
using System.Text;

using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SybeZo.DeskLink.Connecters
{
    class CliniViewConnector : IConnector
    {
        /// <summary>
        /// Executable path from the "path" setting, stored only after both the null/empty check and
        /// Executable.EnsureValid have run.
        /// </summary>
        private string executablePath;
        /// <summary>
        /// Chooses whether the client id comes from the national identity number or from the
        /// numeric Id.
        /// </summary>
        private ClientIdAccessor clientIdAccessor;

        /// <summary>
        /// Settings are checked before the data, so a bad settings object is reported even when the
        /// data is also bad.
        /// </summary>
        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);
            CliniViewConnectorData clientData = null;
            try
            {
                // A null data object or a failed conversion ends up in the catch, leaves
                // clientData null and is reported as invalid data.
                clientData = data.ToObject<CliniViewConnectorData>();
            }
            catch { }

            if (clientData == null)
            {
                throw new ConnectorInvalidDataException();
            }

            // Only the national-identity path can give an empty id, for example when the number is
            // null or made only of spaces and semicolons, because a long always formats as digits.
            var clientId = clientIdAccessor == ClientIdAccessor.NationalIdentityNumber
                ? FormatInput(clientData.NationalIdentityNumber)
                : clientData.Id.ToString();

            if (string.IsNullOrEmpty(clientId))
            {
                throw new ConnectorInvalidClientIdException();
            }

            // The argument has the form "-id;first;last;ref;birth". For Id 42, first name "Ann
            // Marie", last name "Lee", no reference and birth date "1980-03-07", it becomes
            // "-42;AnnMarie;Lee;;03/07/1980".
            var arguments = new StringBuilder();
            arguments.Append('-');
            arguments.Append(clientId);
            arguments.Append(';');
            arguments.Append(FormatInput(clientData.FirstName));
            arguments.Append(';');
            arguments.Append(FormatInput(clientData.LastName));
            arguments.Append(';');
            arguments.Append(FormatInput(clientData.ExternalReference1));
            arguments.Append(';');
            // With no birth date the argument ends with the trailing ";". A text that
            // DateTime.Parse cannot read throws here, outside any try.
            if (clientData.BirthDate != null)
            {
                arguments.Append(DateTime.Parse(clientData.BirthDate).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture));
            }
            Process.Start(executablePath, arguments.ToString());
        }

        private void SetupSettings(JObject settings)
        {
            if (settings == null)
            {
                throw new ConnectorInvalidSettingsException();
            }

            CliniViewConnectorSettings clinivSettings = null;

            try
            {
                clinivSettings = settings.ToObject<CliniViewConnectorSettings>();
            }
            catch { }

            if (clinivSettings == null || string.IsNullOrEmpty(clinivSettings.Path))
            {
                throw new ConnectorInvalidSettingsException();
            }

            Executable.EnsureValid(clinivSettings.Path);

            executablePath = clinivSettings.Path;
            clientIdAccessor = clinivSettings.ClientIdAccessor;
        }

        /// <summary>
        /// Maps null to an empty string and removes every ";" and space. For example, "Ann Marie"
        /// becomes "AnnMarie", so the value cannot shift the positions of the fields that follow.
        /// </summary>
        private string FormatInput(string input)
        {
            if (input == null)
            {
                return string.Empty;
            }

            return input.Replace(";", "").Replace(" ", "");
        }
    }
}
