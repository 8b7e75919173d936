/*
 * JSON settings: executable path and which data field supplies the client identifier.
 */
using SybeZo.DeskLink.Data;
using Newtonsoft.Json;

#pragma warning disable 0649



namespace SybeZo.DeskLink.Connecters
{
    internal class SidexisConnectorSettings
    {
        [JsonProperty("path")]
        public string Path;

        [JsonProperty("client_id_accessor")]
        public ClientIdAccessor ClientIdAccessor;
    }
}
