/*
 * Launches an imaging executable with the patient passed as quoted command-line arguments. Connect
 * first calls SetupSettings, which validates and stores the executable path and client id choice.
 * It then parses the data and passes client id, last name, first name and, when present, birth
 * date, each in double quotes.
 */
using System;
using System.Diagnostics;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;


namespace SybeZo.DeskLink.Connecters
{
    class RomexisConnector : IConnector
    {
        private string executablePath;
        private ClientIdAccessor clientIdAccessor;


        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);

            RomexisConnectorData romexisConnectorData = null;
            try
            {
                romexisConnectorData = data.ToObject<RomexisConnectorData>();
            }
            catch { }

            if(romexisConnectorData == null) {
                throw new ConnectorInvalidDataException();
            }

            // A null national number becomes empty and triggers the exception below; the Id branch
            // never yields empty text.
            string clientId = (clientIdAccessor == ClientIdAccessor.NationalIdentityNumber) ? FormatInput(romexisConnectorData.NationalIdentityNumber) : romexisConnectorData.Id.ToString();
            if (String.IsNullOrEmpty(clientId)) {
                throw new ConnectorInvalidClientIdException();
            }

            StringBuilder argumentBuilder = new StringBuilder();
            // Example: id 42, Berg, Anna, birth date "1980-03-07" gives "42" "Berg" "Anna"
            // "07/03/1980". Without a birth date, only three quoted values follow.
            argumentBuilder.Append("\"" + clientId + "\" ");
            argumentBuilder.Append("\"" + FormatInput(romexisConnectorData.LastName) + "\" ");
            argumentBuilder.Append("\"" + FormatInput(romexisConnectorData.FirstName) + "\" ");
            if (romexisConnectorData.BirthDate != null) {
                // DateTime.Parse uses the current culture and throws FormatException for text it
                // cannot read.
                argumentBuilder.Append("\"" + DateTime.Parse(romexisConnectorData.BirthDate).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) + "\"");
            }

            Process.Start(executablePath, argumentBuilder.ToString());
        }


        private void SetupSettings(JObject settings)
        {
            if(settings == null) {
                throw new ConnectorInvalidSettingsException();
            }

            RomexisConnectorSettings romexisConnectorSettings = null;
            try
            {
                romexisConnectorSettings = settings.ToObject<RomexisConnectorSettings>();
            }
            catch { }

            if (romexisConnectorSettings == null || String.IsNullOrEmpty(romexisConnectorSettings.Path)) {
                throw new ConnectorInvalidSettingsException();
            }

            Executable.EnsureValid(romexisConnectorSettings.Path);

            executablePath = romexisConnectorSettings.Path;
            clientIdAccessor = romexisConnectorSettings.ClientIdAccessor;
        }


        /// <summary>
        /// Removes double quotes so a value cannot close its surrounding quotes early; a name such
        /// as Jo"e becomes Joe, and null becomes empty.
        /// </summary>
        private string FormatInput(string input)
        {
            if(input == null) {
                return String.Empty;
            }
            return input.Replace("\"", "");
        }
    }
}
