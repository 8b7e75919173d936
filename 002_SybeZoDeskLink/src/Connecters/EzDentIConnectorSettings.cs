/*
 * Deserialization target for connector settings in JSON, mapping "path" to Path and
 * "client_id_accessor" to ClientIdAccessor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SybeZo.DeskLink.Data;


namespace SybeZo.DeskLink.Connecters
{
    class EzDentIConnectorSettings
    {
        [JsonProperty("path")]
        public string Path;

        [JsonProperty("client_id_accessor")]
        public ClientIdAccessor ClientIdAccessor;
    }
}
