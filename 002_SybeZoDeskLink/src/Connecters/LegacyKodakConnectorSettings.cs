/*
 * Settings read from JSON: executable path, client id choice, and the existing folder that holds
 * patient project folders.
 */
using Newtonsoft.Json;

using SybeZo.DeskLink.Data;


namespace SybeZo.DeskLink.Connecters
{
    class LegacyKodakConnectorSettings
    {
        [JsonProperty("path")]
        public string Path;

        [JsonProperty("client_id_accessor")]
        public ClientIdAccessor ClientIdAccessor;

        [JsonProperty("data_path")]
        public string DataPath;
    }
}
