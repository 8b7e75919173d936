/*
 * JSON settings: executable path and which data field supplies the client identifier.
 */
using SybeZo.DeskLink.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;



namespace SybeZo.DeskLink.Connecters
{
    internal class SoproConnectorSettings
    {
        [JsonProperty("path")]
        public string Path;

        [JsonProperty("client_id_accessor")]
        public ClientIdAccessor ClientIdAccessor;
    }
}
