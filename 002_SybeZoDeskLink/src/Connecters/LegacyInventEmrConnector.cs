/*
 * Launches an executable with a patient id taken from JSON data. Connect first calls
 * SetupSettings, which validates the settings and stores the path. It then parses the data and
 * passes the id as the sole command-line argument.
 */
using System;
using System.Diagnostics;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;


namespace SybeZo.DeskLink.Connecters
{
    class LegacyInventEmrConnector : IConnector
    {
        private string executablePath;


        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);

            LegacyInventEmrConnectorData legacyInventEmrConnectorData = null;
            try
            {
                // A null data object makes ToObject throw, and the empty catch swallows that, so
                // null data and malformed data both end as ConnectorInvalidDataException.
                legacyInventEmrConnectorData = data.ToObject<LegacyInventEmrConnectorData>();
            }
            catch { }

            if(legacyInventEmrConnectorData == null) {
                throw new ConnectorInvalidDataException();
            }

            Process.Start(executablePath, legacyInventEmrConnectorData.Id.ToString());
        }


        private void SetupSettings(JObject settings)
        {
            if(settings == null) {
                throw new ConnectorInvalidSettingsException();
            }

            LegacyInventEmrConnectorSettings legacyInventEmrConnectorSettings = null;
            try
            {
                legacyInventEmrConnectorSettings = settings.ToObject<LegacyInventEmrConnectorSettings>();
            }
            catch { }

            if (legacyInventEmrConnectorSettings == null || String.IsNullOrEmpty(legacyInventEmrConnectorSettings.Path)) {
                throw new ConnectorInvalidSettingsException();
            }

            Executable.EnsureValid(legacyInventEmrConnectorSettings.Path);

            // The path is assigned only after every check passes, so a failing call keeps the
            // previous path.
            executablePath = legacyInventEmrConnectorSettings.Path;
        }
    }
}
