/*
 * Settings for EasyNotesProConnector: the executable path and the data file passed to it.
 */
using Newtonsoft.Json;

namespace SybeZo.DeskLink.Connecters
{
    class EasyNotesProConnectorSettings
    {
        [JsonProperty("path")]
        public string Path;

        [JsonProperty("data_path")]
        public string DataPath;
    }
}
