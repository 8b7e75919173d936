/*
 * Settings read from JSON: executable path and whether the national number or the id serves as
 * client id.
 */
using Newtonsoft.Json;

using SybeZo.DeskLink.Data;


namespace SybeZo.DeskLink.Connecters
{
    class QuickVisionConnectorSettings
    {
        [JsonProperty("path")]
        public string Path;

        [JsonProperty("client_id_accessor")]
        public ClientIdAccessor ClientIdAccessor;
    }
}
