/*
 * Settings read from JSON: executable path and an existing data folder.
 */
using Newtonsoft.Json;


namespace SybeZo.DeskLink.Connecters
{
    class LegacyVixWinConnectorSettings
    {
        [JsonProperty("path")]
        public string Path;

        [JsonProperty("data_path")]
        public string DataPath;
    }
}
