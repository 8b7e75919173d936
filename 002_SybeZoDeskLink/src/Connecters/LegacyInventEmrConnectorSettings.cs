/*
 * Settings read from JSON; "path" holds the executable to launch.
 */
using Newtonsoft.Json;


namespace SybeZo.DeskLink.Connecters
{
    class LegacyInventEmrConnectorSettings
    {
        [JsonProperty("path")]
        public string Path;
    }
}
