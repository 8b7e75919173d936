/*
 * Patient data read from JSON: a numeric id, which must be nonzero, and first and last name.
 */
using Newtonsoft.Json;


namespace SybeZo.DeskLink.Connecters
{
    class LegacyVixWinConnectorData
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("first_name")]
        public string FirstName;

        [JsonProperty("last_name")]
        public string LastName;
    }
}
