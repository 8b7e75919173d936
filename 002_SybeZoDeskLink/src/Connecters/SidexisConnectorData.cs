/*
 * JSON shape of the client data, with snake_case keys. A missing "id" deserializes as 0. BirthDate
 * stays text until SidexisConnector parses it.
 */
using SybeZo.DeskLink.Data;
using Newtonsoft.Json;




namespace SybeZo.DeskLink.Connecters
{
    internal class SidexisConnectorData
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("national_identity_number")]
        public string NationalIdentityNumber;

        [JsonProperty("first_name")]
        public string FirstName;

        [JsonProperty("last_name")]
        public string LastName;

        [JsonProperty("birth_date")]
        public string BirthDate;

        [JsonProperty("gender")]
        public Gender? Gender;

        [JsonProperty("main_provider_name")]
        public string MainProviderName;
    }
}
