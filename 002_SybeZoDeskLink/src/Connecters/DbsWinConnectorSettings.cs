/*
 * Settings for DbsWinConnector: which field supplies the client id and the file to write. DataPath
 * must not be empty.
 */
using SybeZo.DeskLink.Data;
using Newtonsoft.Json;

namespace SybeZo.DeskLink.Connecters
{
    class DbsWinConnectorSettings
    {
        [JsonProperty("client_id_accessor")]
        public ClientIdAccessor ClientIdAccessor;

        [JsonProperty("data_path")]
        public string DataPath;
    }
}
