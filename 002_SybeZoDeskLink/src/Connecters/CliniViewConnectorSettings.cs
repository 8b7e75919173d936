/*
 * Settings for CliniViewConnector: the executable path and which field supplies the client id.
 */
using SybeZo.DeskLink.Data;
using Newtonsoft.Json;

namespace SybeZo.DeskLink.Connecters
{
    class CliniViewConnectorSettings
    {
        [JsonProperty("path")]
        public string Path;

        [JsonProperty("client_id_accessor")]
        public ClientIdAccessor ClientIdAccessor;
    }
}
