/*
 * Patient data read from JSON: id, national identity number, names, and a birth date as text that
 * is later parsed and formatted as dd/MM/yyyy.
 */
using Newtonsoft.Json;


namespace SybeZo.DeskLink.Connecters
{
    class RomexisConnectorData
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
    }
}
