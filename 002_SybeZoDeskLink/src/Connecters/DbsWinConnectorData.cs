/*
 * Client fields that DbsWinConnector reads from the JSON data. Gender is nullable, so a missing
 * "gender" property stays null and is written as "m".
 */
using SybeZo.DeskLink.Data;
using Newtonsoft.Json;

namespace SybeZo.DeskLink.Connecters
{
    class DbsWinConnectorData
    {
        [JsonProperty("id")]
        public long Id;

        [JsonProperty("national_identity_number")]
        public string NationalIdentityNumber;

        [JsonProperty("title")]
        public string Title;

        [JsonProperty("first_name")]
        public string FirstName;

        [JsonProperty("last_name")]
        public string LastName;

        /// <summary>
        /// Parsed only when it is not null. The written form has no leading zeros, for example
        /// "7.3.1980".
        /// </summary>
        [JsonProperty("birth_date")]
        public string BirthDate;

        [JsonProperty("gender")]
        public Gender? Gender;

        [JsonProperty("phone")]
        public string Phone;

        [JsonProperty("city")]
        public string City;

        [JsonProperty("street1")]
        public string Street1;

        [JsonProperty("zip")]
        public string Zip;
    }
}
