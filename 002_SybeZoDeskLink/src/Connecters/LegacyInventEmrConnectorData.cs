/*
 * Patient data read from JSON; only "id" is used, as a 64-bit number.
 */
using Newtonsoft.Json;


namespace SybeZo.DeskLink.Connecters
{
    class LegacyInventEmrConnectorData
    {
        [JsonProperty("id")]
        public long Id;
    }
}
