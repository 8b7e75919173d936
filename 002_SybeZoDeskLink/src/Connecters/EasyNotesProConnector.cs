/*
 * Opens an existing data file in an external program. The client data passed to Connect is
 * ignored, and only the two paths from the settings are used. Both paths must be given, the
 * executable must pass Executable.EnsureValid, and the data file must already exist.
 */
using System.Diagnostics;
using System.IO;

using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SybeZo.DeskLink.Connecters
{
    class EasyNotesProConnector : IConnector
    {
        private string executablePath;
        private string dataPath;

        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);
            // The data path is wrapped in quotes so that a path with spaces stays a single
            // argument. For example, C:\My Data\notes.dat gives "\"C:\My Data\notes.dat\"
            // standalone true".
            Process.Start(executablePath, "\"" + dataPath + "\" standalone true");
        }

        private void SetupSettings(JObject settings)
        {
            if (settings == null)
            {
                throw new ConnectorInvalidSettingsException();
            }

            EasyNotesProConnectorSettings easySettings = null;

            try
            {
                easySettings = settings.ToObject<EasyNotesProConnectorSettings>();
            }
            catch { }

            if (easySettings == null || string.IsNullOrEmpty(easySettings.Path) || string.IsNullOrEmpty(easySettings.DataPath))
            {
                throw new ConnectorInvalidSettingsException();
            }

            Executable.EnsureValid(easySettings.Path);

            // A data path that is set but points at no file is reported as invalid settings, the
            // same as a missing one.
            if (!File.Exists(easySettings.DataPath))
            {
                throw new ConnectorInvalidSettingsException();
            }

            executablePath = easySettings.Path;
            dataPath = easySettings.DataPath;
        }
    }
}
