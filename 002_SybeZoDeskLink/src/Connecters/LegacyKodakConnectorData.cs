/*
 * Patient data read from JSON: numeric id, national identity number, names, and a fourth external
 * reference that the connector may use as a folder name.
 */
using Newtonsoft.Json;


namespace SybeZo.DeskLink.Connecters
{
    class LegacyKodakConnectorData
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("national_identity_number")]
        public string NationalIdentityNumber;

        [JsonProperty("first_name")]
        public string FirstName;

        [JsonProperty("last_name")]
        public string LastName;

        [JsonProperty("external_reference4")]
        public string ExternalReference4;
    }
}
