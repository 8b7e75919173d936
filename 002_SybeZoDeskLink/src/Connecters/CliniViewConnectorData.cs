/*
 * Holds the client fields that the CliniViewConnector reads from the JSON data object, each bound
 * to a snake_case property name.
 */
using SybeZo.DeskLink.Data;
using Newtonsoft.Json;

namespace SybeZo.DeskLink.Connecters
{
    class CliniViewConnectorData
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("national_identity_number")]
        public string NationalIdentityNumber;

        [JsonProperty("first_name")]
        public string FirstName;

        [JsonProperty("last_name")]
        public string LastName;

        /// <summary>
        /// Kept as text and parsed by DateTime.Parse only when the connector builds the argument.
        /// </summary>
        [JsonProperty("birth_date")]
        public string BirthDate;

        [JsonProperty("external_reference1")]
        public string ExternalReference1;
    }
}
