/*
 * JSON settings: executable path, identifier choice and an optional data folder path.
 */
using SybeZo.DeskLink.Data;
using Newtonsoft.Json;

#pragma warning disable 0649



namespace SybeZo.DeskLink.Connecters
{
    internal class VixWinConnectorSettings
    {
        [JsonProperty("path")]
        public string Path;

        [JsonProperty("client_id_accessor")]
        public ClientIdAccessor ClientIdAccessor;

        [JsonProperty("data_path")]
        public string DataPath;
    }
}
