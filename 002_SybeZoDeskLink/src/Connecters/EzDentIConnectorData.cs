/*
 * Client fields that EzDentIConnector reads from the JSON data. Gender is nullable, and a missing
 * value is written as "Male".
 */
using SybeZo.DeskLink.Data;
using Newtonsoft.Json;

namespace SybeZo.DeskLink.Connecters
{
    class EzDentIConnectorData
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

        /// <summary>
        /// Written as the SocialID element.
        /// </summary>
        [JsonProperty("external_reference1")]
        public string ExternalReference1;

        [JsonProperty("gender")]
        public Gender? Gender;

        [JsonProperty("phone")]
        public string Phone;

        [JsonProperty("mobile")]
        public string Mobile;

        [JsonProperty("city")]
        public string City;

        [JsonProperty("street1")]
        public string Street1;

        [JsonProperty("street2")]
        public string Street2;

        [JsonProperty("zip")]
        public string Zip;
    }
}
